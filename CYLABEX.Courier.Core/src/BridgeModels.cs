using System.Text.Json;

namespace CYLABEX.Courier.Core;

/// <summary>Ko'prik bilan almashiladigan JSON sozlamalari (camelCase).</summary>
public static class BridgeJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>Ro'yxatga olish javobi: ko'prik bergan restoran kodi.</summary>
public sealed class BridgeRegistration
{
    public string RestaurantCode { get; set; } = "";
}

public sealed class BridgeCourier
{
    /// <summary>Restoran ma'lumotidagi kuryer Id si; 0 — hali restoranga noma'lum kuryer.</summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
}

/// <summary>
/// Kuryer telefonidan kelgan hodisa: qaysi kuryer qaysi buyurtma holatini o'zgartirdi
/// (assigned, accepted, on_the_way, delivered, closed, cancelled).
/// </summary>
public sealed class BridgeEvent
{
    public long Id { get; set; }
    public BridgeCourier Courier { get; set; } = new();
    public StatusRequest Change { get; set; } = new();
}

/// <summary>Restoranning ochiq yetkazib berish buyurtmalari va faol kuryerlari.</summary>
public sealed class BridgeSnapshot
{
    public string RestaurantName { get; set; } = "";
    public List<BridgeOrder> Orders { get; set; } = new();
    public List<BridgeCourier> Couriers { get; set; } = new();
}

public sealed class BridgeOrder
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Note { get; set; } = "";
    public List<BridgeLine> Lines { get; set; } = new();
    /// <summary>Mijozdan olinadigan summa (chegirma va yetkazish haqi bilan).</summary>
    public decimal Total { get; set; }
    public string Status { get; set; } = "";
    public string CourierName { get; set; } = "";
    public string CourierState { get; set; } = "";
    /// <summary>Buyurtma berilganidan beri o'tgan daqiqalar; vaqt noma'lum bo'lsa null.</summary>
    public int? WaitingMinutes { get; set; }
}

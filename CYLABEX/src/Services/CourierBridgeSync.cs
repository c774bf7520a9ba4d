using CYLABEX.Courier.Core;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Kuryer ko'prigi bilan ma'lumot almashinuvi: kuryer hodisalarini buyurtmalarga qo'llaydi va
/// ko'prikka yuboriladigan ochiq buyurtmalar ro'yxatini tuzadi.
/// </summary>
public static class CourierBridgeSync
{
    /// <summary>Courier states as OrderBotStatus reads them; "cancelled" takes the courier off the order.</summary>
    private static readonly HashSet<string> States = new() { "assigned", "accepted", "on_the_way", "delivered", "closed" };
    private const string Cancelled = "cancelled";

    /// <summary>Hodisalarni qo'llaydi; biror narsa o'zgarsa true.</summary>
    public static bool ApplyEvents(AppData data, IReadOnlyList<BridgeEvent> events)
    {
        var changed = false;
        foreach (var e in events.OrderBy(e => e.Id))
        {
            var state = (e.Change.Status ?? "").Trim().ToLowerInvariant();
            var order = data.Deliveries.FirstOrDefault(d => d.Id == e.Change.OrderId);
            // Unknown orders and states are skipped; the cursor still moves past them.
            if (order == null || (state != Cancelled && !States.Contains(state))) continue;
            var courier = RememberCourier(data, e.Courier ?? new BridgeCourier(), ref changed);
            var name = courier?.Name ?? order.CourierName;
            if (state == Cancelled)
            {
                // The order's own courier gave it back: it waits for another courier.
                if (order.CourierName != name) continue;
                state = "";
                name = "";
            }
            if (order.CourierState == state && order.CourierName == name) continue;
            order.CourierState = state;
            order.CourierName = name;
            changed = true;
        }
        return changed;
    }

    /// <summary>Finds the event's courier by Id, then phone, then name; a new one is added.</summary>
    private static CourierProfile? RememberCourier(AppData data, BridgeCourier c, ref bool changed)
    {
        var name = (c.Name ?? "").Trim();
        var phone = (c.Phone ?? "").Trim();
        var found = (c.Id > 0 ? data.Couriers.FirstOrDefault(x => x.Id == c.Id) : null)
            ?? (phone != "" ? data.Couriers.FirstOrDefault(x => x.Phone == phone) : null)
            ?? (name != "" ? data.Couriers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) : null);
        if (found == null)
        {
            if (name == "" && phone == "") return null;
            found = new CourierProfile { Id = data.Couriers.Count == 0 ? 1 : data.Couriers.Max(x => x.Id) + 1, Name = name == "" ? phone : name, Phone = phone };
            data.Couriers.Add(found);
            changed = true;
            return found;
        }
        if (name != "" && found.Name != name) { found.Name = name; changed = true; }
        if (phone != "" && found.Phone != phone) { found.Phone = phone; changed = true; }
        return found;
    }

    /// <summary>Ochiq saboy/dastavka buyurtmalari va faol kuryerlar.</summary>
    public static BridgeSnapshot BuildSnapshot(AppData data, DateTime utcNow)
    {
        var now = utcNow.ToLocalTime();
        return new BridgeSnapshot
        {
            RestaurantName = data.Settings.RestaurantName,
            // Open means neither cancelled nor delivered/paid/closed, the same test the order bot uses.
            Orders = data.Deliveries.Where(d => OrderBotStatus.Stage(d) is >= OrderBotStatus.New and < OrderBotStatus.Delivered)
                .OrderBy(d => d.Id)
                .Select(d => new BridgeOrder
                {
                    Id = d.Id,
                    Type = d.Type,
                    Customer = d.Customer,
                    Phone = d.Phone,
                    Address = d.Address,
                    Note = d.Note,
                    Lines = d.Lines.Select(l => new BridgeLine { Name = l.Name, Qty = l.Pieces, Sum = l.Sum }).ToList(),
                    Total = OrderMath.Payable(d),
                    Status = d.Status,
                    CourierName = d.CourierName,
                    CourierState = d.CourierState,
                    WaitingMinutes = DeliveryTiming.ElapsedMinutes(d, now)
                }).ToList(),
            Couriers = data.Couriers.Where(c => c.Active)
                .Select(c => new BridgeCourier { Id = c.Id, Name = c.Name, Phone = c.Phone }).ToList()
        };
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using CYLABEX.Models;

namespace CYLABEX.Services;

public static class OrderBotCatalog
{
    public const int OtherCategoryId = 0;
    public const string OtherCategoryName = "Boshqa";

    /// <summary>Menyuda ko'rinadigan (aktiv, og'irlikdagi / 0-narxli emas) mahsulot.</summary>
    public static bool IsListed(MenuItem item) => item.Active && !item.SoldByWeight && item.Price > 0;

    /// <summary>Ombor hisobi yoqilgan va qoldiq 0 yoki undan kam bo'lsa — mahsulot tugagan.</summary>
    public static bool IsOutOfStock(AppData data, MenuItem item) =>
        StockOps.IsActive(data.Settings) && item.StockQty <= 0;

    /// <summary>Savatchaga qo'shish mumkin bo'lgan maksimal miqdor (ko'pi bilan 50).</summary>
    public static int MaxQty(AppData data, MenuItem item)
    {
        if (!StockOps.IsActive(data.Settings)) return OrderBotUi.MaxQtyPerItem;
        // With stock tracking on, the cap follows remaining stock: StockQty 7 gives 7, 120 gives
        // 50, a negative value gives 0.
        return Math.Clamp(item.StockQty, 0, OrderBotUi.MaxQtyPerItem);
    }

    /// <summary>Aktiv kategoriyalar (Priority, keyin nom), har biri aktiv + sotiladigan mahsulotlari bilan, A-Z tartiblangan.</summary>
    public static IReadOnlyList<Category> Categories(AppData data)
    {
        var live = data.Menu.Where(IsListed).ToList();
        var cats = new List<Category>();
        // Nomi faqat bo'shliq yoki registr bilan farq qiluvchi kategoriyalar bir marta chiqadi.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in from c in data.Categories where c.Active orderby c.Priority, c.Name select c)
        {
            // Names are compared trimmed and case-insensitively, so " Salat" and "salat" merge
            // into one group; the first by Priority then Name keeps its Id and trimmed name.
            if (!seen.Add(c.Name.Trim())) continue;
            var items = (from i in live where string.Equals(i.Category.Trim(), c.Name.Trim(), StringComparison.OrdinalIgnoreCase) orderby i.Name select i).ToList();
            if (items.Count > 0) cats.Add(new Category(c.Id, c.Name.Trim(), items));
        }
        // Hech bir ma'lum kategoriyaga (trim orqali) tegishli bo'lmagan mahsulotlar - "Boshqa".
        var known = new HashSet<string>(from c in data.Categories select c.Name.Trim(), StringComparer.OrdinalIgnoreCase);
        // The "known" set includes inactive and duplicate categories, so an item under an inactive
        // category appears nowhere rather than under "Boshqa".
        var other = (from i in live where !known.Contains(i.Category.Trim()) orderby i.Name select i).ToList();
        // Id 0 is reserved for this group; FindCategory(data, 0) returns it only while it has
        // items.
        if (other.Count > 0) cats.Add(new Category(OtherCategoryId, OtherCategoryName, other));
        return cats;
    }

    public static Category? FindCategory(AppData data, int id) => Categories(data).FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// This rebuilds all categories on each call, so the cost grows with the menu size.
    /// </summary>
    public static Category? CategoryOf(AppData data, MenuItem item) => Categories(data).FirstOrDefault(c => c.Items.Any(i => i.Id == item.Id));

    /// <summary>Sessiyaning savatchasi mahsulotlar + miqdori bilan (hozir menyudan ham mavjud bo'lganlari).</summary>
    public static IReadOnlyList<CartLine> CartLines(AppData data, BotSession s)
    {
        var lines = new List<CartLine>();
        // Zero or negative quantities are dropped, and cart entries whose item was removed,
        // deactivated, sold by weight or priced at 0 are skipped silently.
        foreach (var kv in s.Cart.Where(kv => kv.Value > 0))
        {
            var item = data.Menu.FirstOrDefault(m => m.Id == kv.Key);
            if (item is not null && IsListed(item)) lines.Add(new CartLine(item, kv.Value));
        }
        return lines;
    }

    public static decimal CartTotal(AppData data, BotSession s) => CartLines(data, s).Sum(l => l.Sum);

    /// <summary>
    /// When an open shift isn't required, orders are accepted even while the shift is closed.
    /// </summary>
    public static bool AcceptsOrders(AppData data) => !data.Settings.RequireOpenShift || data.Shift.IsOpen;

    /// <summary>
    /// Mini-ilova manzili: QR-menyu yoqilgan, restoran kodi bor va manzil https bo'lsa - tg.php havolasi, aks holda null.
    /// </summary>
    public static string? MiniAppUrl(AppSettings s)
    {
        if (!s.QrMenuEnabled || string.IsNullOrWhiteSpace(s.QrMenuRestaurantCode)) return null;
        var baseUrl = QrMenuBridgeService.NormalizeUrl(s.QrMenuUrl);
        // The URL is returned only for an https base URL; the code appends "tg.php" directly, so
        // it relies on NormalizeUrl returning a base that can take it.
        if (baseUrl is null || !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        return baseUrl + "tg.php?r=" + Uri.EscapeDataString(s.QrMenuRestaurantCode.Trim());
    }

    public sealed record Category(int Id, string Name, IReadOnlyList<MenuItem> Items);
    public sealed record CartLine(MenuItem Item, int Qty)
    {
        public decimal Sum => Item.Price * Qty;
    }
}

/*
 * Brings a loaded AppData object up to the current model in one pass and reports whether anything
 * changed. Migrate first replaces each null collection and the null Settings and Shift objects
 * with empty instances, so later steps can count, index and loop without null checks. It then
 * seeds empty reference lists, derives menu categories from menu items, fills role names, grants
 * version-13 permissions, hashes plaintext PINs, and fills missing kitchen statuses, printer
 * groups, payment source types and language. Last, it stamps CurrentDataVersion. Every step that
 * writes data sets the shared changed flag, which becomes the return value.
 */
using CYLABEX.Models;
using System.Linq;
using System.Security.Cryptography;

namespace CYLABEX.Services;

public static class DataMigrator
{
    // Ma'lumot versiyasi — yangi funksiya qo'shilganda oshiring, to'liq migratsiya ma'lumotni shu qiymatga yetkazadi.
    public const int CurrentDataVersion = 18;

    /// <summary>Eski data.json qanday bo'lmasin, hozirgi modelga to'liq yetkazadi. O'zgarish bo'lsa true.</summary>
    public static bool Migrate(AppData data)
    {
        // Shared across all steps; a single write anywhere makes Migrate return true.
        bool changed = false;
        // These null replacements must run before the seeding steps below, which call Count and
        // AddRange on the same lists.
        if (data.Categories == null) { data.Categories = new(); changed = true; }
        if (data.IngredientCategories == null) { data.IngredientCategories = new(); changed = true; }
        if (data.Units == null) { data.Units = new(); changed = true; }
        if (data.Ingredients == null) { data.Ingredients = new(); changed = true; }
        if (data.Recipes == null) { data.Recipes = new(); changed = true; }
        if (data.PaymentTypes == null) { data.PaymentTypes = new(); changed = true; }
        if (data.Users == null) { data.Users = new(); changed = true; }
        if (data.Menu == null) { data.Menu = new(); changed = true; }
        if (data.Halls == null) { data.Halls = new(); changed = true; }
        if (data.TableDefinitions == null) { data.TableDefinitions = new(); changed = true; }
        if (data.Roles == null) { data.Roles = new(); changed = true; }
        if (data.Tables == null) { data.Tables = new(); changed = true; }
        if (data.Deliveries == null) { data.Deliveries = new(); changed = true; }
        if (data.Payments == null) { data.Payments = new(); changed = true; }
        if (data.CashMovements == null) { data.CashMovements = new(); changed = true; }
        if (data.StockMovements == null) { data.StockMovements = new(); changed = true; }
        if (data.IngredientStockMovements == null) { data.IngredientStockMovements = new(); changed = true; }
        if (data.AuditLog == null) { data.AuditLog = new(); changed = true; }
        if (data.CancelledOrders == null) { data.CancelledOrders = new(); changed = true; }
        if (data.Settings == null) { data.Settings = new(); changed = true; }
        if (data.Shift == null) { data.Shift = new(); changed = true; }
        if (data.QrCalls == null) { data.QrCalls = new(); changed = true; }

        // 1) Bo'sh spravochniklar (eski format)
        if (data.Units.Count == 0) { data.Units.AddRange(new[]
        {
            new UnitDefinition { Id = 1, Name = "Kilogramm", Symbol = "kg" },
            new UnitDefinition { Id = 2, Name = "Gramm", Symbol = "gr" },
            new UnitDefinition { Id = 3, Name = "Litr", Symbol = "l" },
            new UnitDefinition { Id = 4, Name = "Dona", Symbol = "dona" }
        }); changed = true; }
        if (data.IngredientCategories.Count == 0) { data.IngredientCategories.Add(new IngredientCategory { Id = 1, Name = "Asosiy ingredientlar" }); changed = true; }
        if (data.PaymentTypes.Count == 0) { data.PaymentTypes.AddRange(new[]
        {
            new PaymentTypeDefinition { Id = 1, Name = "Naqd", Method = "Naqd", Account = "Naqd kassa" },
            new PaymentTypeDefinition { Id = 2, Name = "Karta", Method = "Karta", Account = "Naqdsiz hisob" },
            new PaymentTypeDefinition { Id = 3, Name = "Click", Method = "Naqd pulsiz", Account = "Naqdsiz hisob" },
            new PaymentTypeDefinition { Id = 4, Name = "Payme", Method = "Naqd pulsiz", Account = "Naqdsiz hisob" }
        }); changed = true; }

        // 2) Kategoriyalar: alohida spravochnik yo'q bo'lsa, Menu'dan keltirib olinadi
        if (data.Categories.Count == 0 && data.Menu.Count > 0)
        {
            // Ids and priorities both start at 1 and follow first appearance in Menu; for example,
            // categories "Taom", "Ichimlik", "Taom" give Taom Id 1 and priority 1, then Ichimlik
            // Id 2 and priority 2. Blank category names are skipped, and Distinct compares names
            // case-sensitively.
            int nid = 1;
            foreach (var n in data.Menu.Select(x => x.Category).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                // First always finds an item, because every name comes from Menu; the category
                // takes that item's printer group.
                data.Categories.Add(new MenuCategory { Id = nid, Name = n, Priority = nid,
                    PrinterGroup = data.Menu.First(x => x.Category == n).PrinterGroup });
                nid++;
            }
            changed = true;
        }

        // 3) Zal + 1..24 stol
        if (data.Halls.Count == 0)
        {
            data.Halls.Add(new HallDefinition { Id = 1, Name = "Asosiy zal", Active = true }); changed = true;
        }
        if (data.TableDefinitions.Count == 0)
        {
            // Halls[0] always exists here, because the step above adds a hall when the list is
            // empty. Id, Number and name suffix all run 1 to 24.
            for (int i = 1; i <= 24; i++) data.TableDefinitions.Add(new TableDefinition { Id = i, Number = i, Name = $"Stol {i}", HallId = data.Halls[0].Id, Active = true });
            changed = true;
        }

        // 4) Roller: yo'q bo'lsa, klassik ruxsatlardan kelib chiqib yaratiladi
        if (data.Roles.Count == 0) { data.Roles.AddRange(DefaultRoles()); changed = true; }
        // Users without a RoleName get one from the legacy Role enum. Admin maps to "Admin",
        // Cashier to "Kassir", and any other value to "Ofitsiant", matching the names in
        // DefaultRoles.
        foreach (var u in data.Users)
        {
            if (string.IsNullOrWhiteSpace(u.RoleName))
            {
                u.RoleName = u.Role == UserRole.Admin ? "Admin" : (u.Role == UserRole.Cashier ? "Kassir" : "Ofitsiant");
                changed = true;
            }
        }
        // Versiya 13: to'lov/skidka ruxsatlari — eski rol'larda yo'q edi, qayta beramiz.
        if (data.DataVersion < 13)
        {
            // Roles are found by name, ignoring case; a missing or renamed role is simply left
            // alone.
            var adminRole = data.Roles.FirstOrDefault(r => r.Name.Equals("Admin", StringComparison.OrdinalIgnoreCase));
            if (adminRole != null)
            {
                adminRole.CanDiscount = true;
                adminRole.CanEditServicePercent = true;
                adminRole.CanEditOtherWaiterOrders = true;
                adminRole.CanDeletePaidOrder = true;
                adminRole.CanManagePayments = true;
                adminRole.CanFinance = true;
                adminRole.CanManageEmployees = true;
                adminRole.CanManageCatalog = true;
                adminRole.CanManageInventory = true;
            }
            var cashierRole = data.Roles.FirstOrDefault(r => r.Name.Equals("Kassir", StringComparison.OrdinalIgnoreCase));
            if (cashierRole != null) { cashierRole.CanDiscount = true; cashierRole.CanEditServicePercent = true; cashierRole.CanFinance = true; }
            // This is set even if neither role was found, so data below version 13 always counts
            // as changed.
            changed = true;
        }

        // 5) PIN → xesh (ochiq PIN o'chiriladi; noto'g'ri format — PIN emas)
        foreach (var u in data.Users)
        {
            // Users with no plaintext PIN are skipped, including those already migrated, because
            // the loop clears Pin.
            if (string.IsNullOrEmpty(u.Pin)) continue;
            // A valid PIN is replaced by its hash; for example, "1111" is hashed and also flagged,
            // because it is in DefaultPins.
            if (PinHasher.IsValidPin(u.Pin))
            {
                u.PinHash = PinHasher.Hash(u.Pin);
                if (DefaultPins.Contains(u.Pin)) u.MustChangePin = true; // taniqli PIN — almashtirish shart
            }
            else
            {
                // An invalid PIN gets no new hash, and the user is forced to set a new PIN; any
                // existing PinHash is left as it was.
                AppLog.Warn($"Xodim '{u.Name}' PINi 4 xonali emas, xesh yaratilmadi.");
                u.MustChangePin = true;
            }
            // In both branches the plaintext PIN is removed, so it is never kept next to the hash.
            u.Pin = null;
            changed = true;
        }

        // 6) Har bir qatorga holat va bo'limlar
        foreach (var t in data.Tables)
        {
            if (t.Lines == null) { t.Lines = new List<OrderLine>(); changed = true; }
            // Lines without a kitchen status start as "YANGI"; delivery lines below get the same
            // default.
            foreach (var l in t.Lines) if (string.IsNullOrWhiteSpace(l.KitchenStatus)) { l.KitchenStatus = "YANGI"; changed = true; }
        }
        foreach (var d in data.Deliveries)
        {
            if (d.Lines == null) { d.Lines = new List<OrderLine>(); changed = true; }
            foreach (var l in d.Lines) if (string.IsNullOrWhiteSpace(l.KitchenStatus)) { l.KitchenStatus = "YANGI"; changed = true; }
        }
        foreach (var m in data.Menu)
        {
            // The match is case-insensitive; for example, category "Ichimliklar" gives "Bar", and
            // "Taomlar" gives "Kitchen".
            if (string.IsNullOrWhiteSpace(m.PrinterGroup)) { m.PrinterGroup = m.Category.Contains("Ichimlik", StringComparison.OrdinalIgnoreCase) ? "Bar" : "Kitchen"; changed = true; }
        }
        foreach (var p in data.Payments)
        {
            if (p.Lines == null) { p.Lines = new List<OrderLine>(); changed = true; }
            // A payment with a table number counts as a table payment; any other payment counts as
            // a delivery.
            if (string.IsNullOrWhiteSpace(p.SourceType)) { p.SourceType = p.TableNo.HasValue ? "Table" : "Delivery"; changed = true; }
        }
        if (string.IsNullOrWhiteSpace(data.Settings.Language)) { data.Settings.Language = "uz-Latn"; changed = true; }

        // Hamma funksiya mavjud ma'lumotga moslanib bo'ldi — amaldagi versiya yoziladi.
        if (data.DataVersion < CurrentDataVersion)
        {
            // This stamp comes after every step, so the version-gated step above still sees the
            // old version in the same run.
            data.DataVersion = CurrentDataVersion;
            changed = true;
        }
        return changed;
    }

    // Taniqli standart PINlar ham xeshlanadi, lekin keyingi kirishda o'zgartirish so'raladi.
    private static readonly HashSet<string> DefaultPins = new() { "1661", "1111", "9999" };

    /// <summary>
    /// Used only when Roles is empty. The names must match the strings used by the RoleName
    /// fallback and by the version 13 lookups above.
    /// </summary>
    internal static IEnumerable<RoleProfile> DefaultRoles() => new[]
    {
        new RoleProfile { Id = 1, Name = "Ofitsiant", CanOrder = true, CanKitchen = true },
        new RoleProfile { Id = 2, Name = "Kassir", CanOrder = true, CanCashier = true, CanShift = true, CanReports = true, CanKitchen = true,
                          CanCancelOrder = true, CanMoveTable = true, CanReprint = true,
                          CanDiscount = true, CanEditServicePercent = true, CanFinance = true },
        new RoleProfile { Id = 3, Name = "Admin", CanOrder = true, CanCashier = true, CanShift = true, CanReports = true,
                          CanKitchen = true, CanStock = true, CanAdmin = true, CanSettings = true, CanCancelOrder = true,
                          CanMoveTable = true, CanReprint = true,
                          CanDiscount = true, CanEditServicePercent = true, CanEditOtherWaiterOrders = true,
                          CanDeletePaidOrder = true, CanManagePayments = true, CanFinance = true,
                          CanManageEmployees = true, CanManageCatalog = true, CanManageInventory = true }
    };
}

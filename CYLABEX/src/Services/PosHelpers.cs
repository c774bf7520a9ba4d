using System.Security.Cryptography;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Admin, hisobot va QR menyu qoidalari — oynasiz: ro'yxatlar, o'chirish taqiqlari, CSV maydoni,
/// stol QR tokenlari.
/// </summary>
public static class PosHelpers
{
    /// <summary>Ingredient turlari; "Yarim" bilan boshlangani retsept bo'yicha tayyorlanadi (StockOps).</summary>
    public static readonly string[] IngredientTypes = ["Ingredient", "Yarim tayyor"];

    /// <summary>To'lov turi usullari; faqat "Naqd" smenadagi kassa puliga qo'shiladi.</summary>
    public static readonly string[] PaymentMethods = ["Naqd", "Karta", "Naqd pulsiz"];

    /// <summary>One CSV field: quoted (inner quotes doubled) when it holds a comma, quote or line break.</summary>
    public static string Csv(string? value)
    {
        var text = value ?? "";
        return text.IndexOfAny([',', '"', '\r', '\n']) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>A user's role name as the admin lists show it: the custom name, else the base role.</summary>
    public static string RoleOf(PosUser user) => string.IsNullOrWhiteSpace(user.RoleName) ? user.Role.ToString() : user.RoleName;

    // ---- Why a row can't be deleted (null: it can) ----

    public static string? DeleteRefusal(AppData data, MenuItem item) =>
        data.Tables.Any(t => t.IsOpen && t.Lines.Any(l => l.MenuItemId == item.Id))
        || data.Deliveries.Any(d => DeliveryTiming.IsActive(d) && d.Lines.Any(l => l.MenuItemId == item.Id))
            ? "Bu taom ochiq buyurtmada bor. Avval buyurtmani yoping." : null;

    public static string? DeleteRefusal(AppData data, MenuCategory category) =>
        data.Menu.Any(m => m.Category.Equals(category.Name, StringComparison.OrdinalIgnoreCase))
            ? "Kategoriyada taomlar bor. Avval ularni boshqa kategoriyaga o'tkazing yoki o'chiring." : null;

    public static string? DeleteRefusal(AppData data, Ingredient ingredient) =>
        data.Recipes.Any(r => r.TargetIngredientId == ingredient.Id || r.Lines.Any(l => l.IngredientId == ingredient.Id))
            ? "Bu ingredient retseptda ishlatilgan. Avval retseptdan olib tashlang." : null;

    public static string? DeleteRefusal(AppData data, HallDefinition hall) =>
        data.TableDefinitions.Any(t => t.HallId == hall.Id)
            ? "Zalda stollar bor. Avval stollarni o'chiring yoki boshqa zalga o'tkazing." : null;

    public static string? DeleteRefusal(AppData data, TableDefinition table) =>
        data.Tables.Any(t => t.IsOpen && t.TableNo == table.Number)
            ? $"Stol {table.Number} da ochiq buyurtma bor." : null;

    public static string? DeleteRefusal(AppData data, RoleProfile role) =>
        data.Users.Any(u => RoleOf(u).Equals(role.Name, StringComparison.OrdinalIgnoreCase))
            ? "Bu rol xodimlarga berilgan. Avval xodimlarning rolini o'zgartiring."
            : LosesLastAdmin(data, role, null) ? "Oxirgi Admin huquqli rolni o'chirib bo'lmaydi." : null;

    /// <summary>
    /// True when role is the only one with CanAdmin and after (its edited copy, null when deleted)
    /// no longer has it: nobody could open the admin page again.
    /// </summary>
    public static bool LosesLastAdmin(AppData data, RoleProfile role, RoleProfile? after) =>
        role.CanAdmin && after?.CanAdmin != true && !data.Roles.Any(r => r != role && r.CanAdmin);

    // ---- QR menu ----

    /// <summary>
    /// Gives a token (24 random hex characters, safe in a URL) to every table without one (all
    /// tables when renew); returns how many changed.
    /// </summary>
    public static int AssignQrTokens(IEnumerable<TableDefinition> tables, bool renew)
    {
        var changed = 0;
        foreach (var table in tables.Where(t => renew || string.IsNullOrWhiteSpace(t.QrToken)))
        {
            table.QrToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            changed++;
        }
        return changed;
    }

    /// <summary>The guest link a table's QR code opens; null while the site URL is not set.</summary>
    public static string? QrMenuLink(string? siteUrl, string token) =>
        QrMenuBridgeService.NormalizeUrl(siteUrl) is { } baseUrl ? baseUrl + "menu.php?t=" + Uri.EscapeDataString(token) : null;
}

using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Ombor operatsiyalari: qoldiq o'zgartirish + audit yozuvi (qaysi xodim, eski/yangi qoldiq).
/// Retsept bo'yicha ingredientlarga, yarim tayyor ingredientlar orqali esa ularning retseptiga kaskad.
/// </summary>
public static class StockOps
{
    public const int MenuMovesLimit = 3000;
    public const int IngredientMovesLimit = 5000;

    public static bool IsActive(AppSettings settings) => settings.StockSystemEnabled && LicenseGate.Allows(PlanFeature.Stock);

    /// <summary>Menyu mahsuloti qoldig'ini o'zgartirish (vazn bo'yicha sotilmaydigan mahsulot). Delta manfiy ham bo'lishi mumkin.</summary>
    public static void ApplyMenuDelta(AppData data, MenuItem menu, int delta, string reason, string user)
    {
        // Items sold by weight are left out of the count-based quantity; the stock stays at or
        // above zero, while the movement keeps the requested delta.
        if (!IsActive(data.Settings) || delta == 0 || menu.SoldByWeight) return;
        var before = menu.StockQty;
        menu.StockQty = Math.Max(0, menu.StockQty + delta);
        data.StockMovements.Add(new StockMovement
        {
            MenuItemId = menu.Id, ItemName = menu.Name, BeforeQty = before, Delta = delta,
            AfterQty = menu.StockQty, Reason = reason, User = user
        });
        // Only the newest MenuMovesLimit movements are kept; older ones are dropped from the start
        // of the list.
        if (data.StockMovements.Count > MenuMovesLimit)
            data.StockMovements.RemoveRange(0, data.StockMovements.Count - MenuMovesLimit);
    }

    /// <summary>
    /// Menyu mahsuloti retsepti bo'yicha ingredient qoldiqlarini o'zgartirish (isrof foizi bilan).
    /// </summary>
    public static void ApplyRecipe(AppData data, MenuItem menu, int menuDelta, string reason, string user)
    {
        if (!IsActive(data.Settings) || menuDelta == 0) return;
        var recipe = data.Recipes.FirstOrDefault(r => r.MenuItemId == menu.Id);
        if (recipe is null) return;
        // menuDelta gramm bo'lsa kg ga aylantirish
        var qty = menu.SoldByWeight ? menuDelta / 1000m : menuDelta;

        foreach (var line in recipe.Lines)
        {
            // Retseptdagi birlik miqdorini isrof foizi bilan hisoblash
            var consumed = qty * line.Quantity * (1 + line.LossPercent / 100m);
            ApplyIngredient(data, line.IngredientId, consumed, reason, user);
        }
    }

    /// <summary>
    /// Ingredient qoldig'ini o'zgartirish va audit yozuvi. Yarim tayyor ingredientning
    /// retsepti bo'yicha kaskad qiladi; zanjir takrorlanishdan himoyalangan.
    /// </summary>
    public static void ApplyIngredient(AppData data, int ingredientId, decimal delta, string reason, string user)
        => ApplyIngredient(data, ingredientId, delta, reason, user, new HashSet<int>());

    private static void ApplyIngredient(AppData data, int ingredientId, decimal delta, string reason, string user, HashSet<int> chain)
    {
        // The chain holds the ingredients on the current path, so a recipe that leads back to
        // itself stops there rather than recursing forever.
        if (delta == 0 || chain.Contains(ingredientId)) return;
        chain.Add(ingredientId);

        var ing = data.Ingredients.FirstOrDefault(x => x.Id == ingredientId);
        if (ing is null) return;

        var before = ing.StockQty;
        ing.StockQty = Math.Max(0, ing.StockQty + delta);
        var unit = data.Units.FirstOrDefault(u => u.Id == ing.UnitId)?.Symbol ?? "";

        data.IngredientStockMovements.Add(new IngredientStockMovement
        {
            IngredientId = ing.Id, IngredientName = ing.Name, BeforeQty = before, Delta = delta,
            AfterQty = ing.StockQty, Unit = unit, Reason = reason, User = user
        });

        // YarimTayyor tipdagi ingredientning retseptini ham kaskad o'zgartirish
        if (ing.Type.Contains("Yarim", StringComparison.OrdinalIgnoreCase))
        {
            var recipe = data.Recipes.FirstOrDefault(r => r.TargetIngredientId == ing.Id);
            if (recipe is not null)
                foreach (var line in recipe.Lines)
                    ApplyIngredient(data, line.IngredientId, delta * line.Quantity * (1 + line.LossPercent / 100m), $"Yarim tayyor / {ing.Name}", user, chain);
        }

        // Removing the id after the cascade allows the same ingredient to be reached again through
        // a different branch.
        chain.Remove(ingredientId);
        if (data.IngredientStockMovements.Count > IngredientMovesLimit)
            data.IngredientStockMovements.RemoveRange(0, data.IngredientStockMovements.Count - IngredientMovesLimit);
    }
}

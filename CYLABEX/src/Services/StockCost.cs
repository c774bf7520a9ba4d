namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Omborxona tannarxi: ingredient o'rtacha kirim narxi (AverageCost, keltirishda),
/// taom tannarxi = retsept bo'yicha miqdor × narx (yo'qotish bilan).
/// </summary>
public static class StockCost
{
    /// <summary>Ko'chma o'rtacha: (eskiQoldiq×eskiNarx + kelgan×kelganNarx) / jami.</summary>
    public static decimal AverageCost(decimal oldQty, decimal oldCost, decimal addQty, decimal addPrice)
    {
        if (addQty <= 0) return oldCost;
        // With empty or negative stock the old cost is ignored and the new price is taken as is.
        if (oldQty <= 0) return addPrice;
        // Example: 10 in stock at 5000 plus 30 arriving at 6000 gives 230000 / 40 = 5750.
        return Math.Round((oldQty * oldCost + addQty * addPrice) / (oldQty + addQty), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Bitta taom porsiyasining tannarxi (retseptdagi ingredientlar bo'yicha)</summary>
    public static decimal UnitCost(AppData data, int menuItemId)
    {
        var r = data.Recipes.FirstOrDefault(x => x.MenuItemId == menuItemId);
        if (r == null) return 0;
        // A missing ingredient costs 0. Loss inflates the quantity: 0.2 × 1.1 × 20000 = 4400.
        return Math.Round(r.Lines.Sum(l =>
            l.Quantity * (1 + l.LossPercent / 100m)
            * (data.Ingredients.FirstOrDefault(i => i.Id == l.IngredientId)?.CostPrice ?? 0)), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>Chek qatorlari (qaytarish hisobi uchun soni bilan)</summary>
    public static decimal LinesCost(AppData data, IEnumerable<OrderLine> lines) =>
        lines.Sum(l => UnitCost(data, l.MenuItemId) * (l.ByWeight ? l.Qty / 1000m : l.Qty));
}

/*
 * Builds a small kitchen in memory: a counted dish, a weighed dish, three ingredients, and recipes
 * that include a semi-finished ingredient listing itself. It checks StockOps movements and
 * StockCost costing on that kitchen. StockOps moves nothing without a license plan or with
 * StockSystemEnabled off. For that reason the sale test sets the static LicenseGate and restores
 * it in finally, so other tests in the collection start unlicensed.
 */
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

[Collection(LicenseGateCollection.Name)]
public class StockTests
{
    private static AppData Kitchen()
    {
        var data = new AppData();
        data.Settings.StockSystemEnabled = true;
        data.Units.Add(new UnitDefinition { Id = 1, Symbol = "kg" });
        data.Menu.Add(new MenuItem { Id = 1, Name = "Osh", StockQty = 10 });
        data.Menu.Add(new MenuItem { Id = 2, Name = "Go'sht", SoldByWeight = true });
        data.Ingredients.AddRange(new[]
        {
            new Ingredient { Id = 1, Name = "Guruch", UnitId = 1, StockQty = 5, CostPrice = 20000 },
            new Ingredient { Id = 2, Name = "Zirvak", UnitId = 1, StockQty = 1, CostPrice = 10000, Type = "YarimTayyor" },
            new Ingredient { Id = 3, Name = "Sabzi", UnitId = 1, StockQty = 3, CostPrice = 4000 },
        });
        // LossPercent 10 raises the 0.2 kg of Guruch to 0.22 kg per dish.
        data.Recipes.Add(new RecipeDefinition { MenuItemId = 1, Lines =
        {
            new RecipeLine { IngredientId = 1, Quantity = 0.2m, LossPercent = 10 },
            new RecipeLine { IngredientId = 2, Quantity = 0.1m },
        } });
        // The semi-finished Zirvak is made of Sabzi, and (by mistake) of itself.
        data.Recipes.Add(new RecipeDefinition { TargetIngredientId = 2, Lines =
        {
            new RecipeLine { IngredientId = 3, Quantity = 0.5m },
            new RecipeLine { IngredientId = 2, Quantity = 1 },
        } });
        // Go'sht is sold by weight: a sale of 500 counts as 0.5 kg, so it uses 0.5 kg of Guruch.
        data.Recipes.Add(new RecipeDefinition { MenuItemId = 2, Lines = { new RecipeLine { IngredientId = 1, Quantity = 1 } } });
        return data;
    }

    [Fact]
    public void SaleTakesDishAndRecipeOffStock()
    {
        var data = Kitchen();
        var osh = data.Menu[0];
        // With no plan, neither call below changes any count.
        LicenseGate.Update(null, 0, false);
        StockOps.ApplyMenuDelta(data, osh, -2, "Stol 4", "Ali"); // no plan: nothing moves
        StockOps.ApplyRecipe(data, osh, -2, "Retsept / Osh", "Ali");
        Assert.Equal((10, 5m), (osh.StockQty, data.Ingredients[0].StockQty));

        LicenseGate.Update(LicenseService.TrialPlan, 0, true);
        try
        {
            StockOps.ApplyMenuDelta(data, osh, -2, "Stol 4", "Ali");
            StockOps.ApplyRecipe(data, osh, -2, "Retsept / Osh", "Ali");
            Assert.Equal(8, osh.StockQty);
            // Each movement records the count before and after the change: 10, then −2, giving 8.
            Assert.Equal((10, -2, 8), (data.StockMovements[0].BeforeQty, data.StockMovements[0].Delta, data.StockMovements[0].AfterQty));
            // Guruch 2 × 0.2 × 1.1; Zirvak 2 × 0.1, and through its recipe Sabzi 0.2 × 0.5, once.
            Assert.Equal(new[] { 4.56m, 0.8m, 2.9m }, data.Ingredients.Select(i => i.StockQty));
            Assert.Equal(new[] { "Guruch", "Zirvak", "Sabzi" }, data.IngredientStockMovements.Select(m => m.IngredientName));
            Assert.All(data.IngredientStockMovements, m => Assert.Equal("kg", m.Unit));

            // A weighed dish: its count is not kept, the recipe goes by kilograms.
            StockOps.ApplyMenuDelta(data, data.Menu[1], -500, "Saboy", "Ali");
            StockOps.ApplyRecipe(data, data.Menu[1], -500, "Retsept / Go'sht", "Ali");
            Assert.Single(data.StockMovements);
            // 4.56 − 0.5 × 1 = 4.06.
            Assert.Equal(4.06m, data.Ingredients[0].StockQty);

            // Stock never goes below zero; a cancel gives it back.
            StockOps.ApplyMenuDelta(data, osh, -100, "Stol 5", "Ali");
            // 8 − 100 is held at 0, then cancelling 3 brings it back to 3.
            Assert.Equal(0, osh.StockQty);
            StockOps.ApplyMenuDelta(data, osh, 3, "Bekor", "Ali");
            Assert.Equal(3, osh.StockQty);

            data.Settings.StockSystemEnabled = false; // switched off in settings
            StockOps.ApplyRecipe(data, osh, -2, "off", "Ali");
            // With the setting off, Guruch stays at 4.06.
            Assert.Equal(4.06m, data.Ingredients[0].StockQty);
        }
        finally
        {
            LicenseGate.Update(null, 0, false);
        }
    }

    [Fact]
    public void DishCostFollowsRecipeAndAveragePurchasePrice()
    {
        var data = Kitchen();
        Assert.Equal(5400, StockCost.UnitCost(data, 1)); // 0.2 × 1.1 × 20 000 + 0.1 × 10 000
        Assert.Equal(0, StockCost.UnitCost(data, 99));
        // 2 × 5 400 = 10 800 for Osh, plus 0.5 kg of Go'sht at 1 kg of Guruch per kg, which is 0.5
        // × 20 000 = 10 000.
        Assert.Equal(10800 + 10000, StockCost.LinesCost(data, new[]
        {
            new OrderLine { MenuItemId = 1, Qty = 2 },
            new OrderLine { MenuItemId = 2, Qty = 500, ByWeight = true },
        }));
        // Old and new prices are weighted by quantity: (10 × 5 000 + 30 × 6 000) / 40 = 5 750.
        // With no old stock the new price is taken, and a purchase of 0 keeps the old price.
        Assert.Equal(5750, StockCost.AverageCost(10, 5000, 30, 6000));
        Assert.Equal(7000, StockCost.AverageCost(0, 5000, 3, 7000));
        Assert.Equal(5000, StockCost.AverageCost(10, 5000, 0, 9000));
    }
}

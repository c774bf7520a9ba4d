/*
 * Admin-screen click handlers that create or edit menu items, categories, ingredients, units,
 * recipes, stock levels and payment types held in `store.Data`. Each handler builds a `FormDialog`
 * and keeps the getter functions returned by its `Add*` calls. It may set a `Validate` callback
 * that returns an error message or null, and stops unless `ShowDialog` returns true. After that it
 * reads the getters, changes the in-memory collections and takes new ids from `NextId` over the
 * target collection. Most handlers then write an `Audit` entry, call `store.Save`, and finally
 * refresh the views the change touches.
 */
using System.Windows;
using CYLABEX.Dialogs;
using CYLABEX.Models;
using static CYLABEX.Services.PosHelpers;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Adds a dish as an active item with a starting `StockQty` of 100. If the typed category name
    /// is not known yet, it also creates that category.
    /// </summary>
    private void AddMenuItem_Click(object s, RoutedEventArgs e)
    {
        var dlg = new FormDialog("Yangi taom") { Owner = this };
        var name = dlg.AddText("Taom nomi", "", true, maxLength: 80);
        // The editable choice lists the existing category names but also accepts a new name typed
        // by the user. When there are no categories yet, the default is an empty string.
        var category = dlg.AddEditableChoice("Kategoriya", CategoryNames(), CategoryNames().FirstOrDefault() ?? "", true, "Ro'yxatdan tanlang yoki yangi kategoriya nomini yozing.");
        var price = dlg.AddNumber("Narxi (so'm)", 0, 0, 100_000_000, true);
        var sellByWeight = dlg.AddCheck("Vazn bo'yicha sotiladi (narx 1 kg uchun, buyurtmada vazn so'raladi)", false);
        var mxik = dlg.AddText("MXIK kodi (17 raqam, ixtiyoriy)", "", false, maxLength: 17);
        var package = dlg.AddText("O'lchov birligi kodi (ixtiyoriy)", "", false, maxLength: 10);
        var printerGroup = dlg.AddChoice("Qaysi printerga chiqadi", PrinterGroupOption.All, p => p.Title, hint: "Ichimliklar odatda bar printeriga chiqadi.");
        // The tax-code check runs before the duplicate check, so a bad code is reported first.
        // Duplicates are a name and price pair compared case-insensitively. For example, if "Osh"
        // at 30000 exists, "osh" at 30000 is rejected but "Osh" at 35000 is accepted.
        dlg.Validate = () => !Services.TaxCalculator.IsValidMxik(mxik()) || !Services.TaxCalculator.IsValidPackageCode(package())
            ? "MXIK kodi 17 ta raqam, o'lchov birligi kodi esa 10 tagacha raqam bo'lishi kerak."
            : store.Data.Menu.Any(m => m.Name.Equals(name(), StringComparison.OrdinalIgnoreCase) && m.Price == price())
                ? $"\"{name()}\" {Money(price())} narxda allaqachon bor. Narxi boshqa bo'lsa — boshqa narx kiriting."
                : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        store.Data.Menu.Add(new MenuItem
        {
            Id = NextId(store.Data.Menu, m => m.Id),
            Name = name(),
            Category = category(),
            Price = price(),
            Active = true,
            StockQty = 100,
            PrinterGroup = printerGroup().Value,
            SoldByWeight = sellByWeight(),
            MxikCode = mxik(),
            PackageCode = package()
        });
        // The category is created only when no existing name matches case-insensitively. It gets
        // `Priority` equal to its new id, 4 items per row and this dish's printer group. An
        // existing category keeps its own printer group.
        if (!store.Data.Categories.Any(c => c.Name.Equals(category(), StringComparison.OrdinalIgnoreCase)))
        {
            var id = NextId(store.Data.Categories, c => c.Id);
            store.Data.Categories.Add(new MenuCategory
            {
                Id = id, Name = category(), Priority = id, ItemsPerRow = 4, PrinterGroup = printerGroup().Value
            });
        }

        Audit("MENU_ADD", "MENU", name());
        store.Save();
        // `RenderCategories` is needed here because the step above may have added a category.
        RenderCategories();
        RenderMenu();
        RefreshAdmin();
        RefreshStock();
    }

    /// <summary>
    /// Edits price, weight selling, tax codes, printer group and the Russian name. The dish name
    /// itself is not editable here.
    /// </summary>
    private void EditMenuItem_Click(object s, RoutedEventArgs e)
    {
        // A null result means no usable row is selected in `AdminMenuList`, so the handler does
        // nothing.
        var item = SelectedFromList(AdminMenuList, store.Data.Menu, m => m.Id, "Taomni tanlang.");
        if (item == null)
        {
            return;
        }

        var dlg = new FormDialog("Taomni tahrirlash", item.Name) { Owner = this };
        var price = dlg.AddNumber("Narxi (so'm)", item.Price, 0, 100_000_000, true);
        var sellByWeight = dlg.AddCheck("Vazn bo'yicha sotiladi (narx 1 kg uchun, buyurtmada vazn so'raladi)", item.SoldByWeight);
        var mxik = dlg.AddText("MXIK kodi (17 raqam, ixtiyoriy)", item.MxikCode, false, maxLength: 17);
        var package = dlg.AddText("O'lchov birligi kodi (ixtiyoriy)", item.PackageCode, false, maxLength: 10);
        var printer = dlg.AddChoice("Qaysi printerga chiqadi", PrinterGroupOption.All, p => p.Title,
            PrinterGroupOption.Of(item.PrinterGroup));
        var nameRu = dlg.AddText("Ruscha nomi (QR menyu uchun, ixtiyoriy)", item.NameRu, false, maxLength: 80);
        // The duplicate check leaves out the item itself by `Id` and compares its unchanged name
        // with the new price. Setting a price that another same-named dish already has is
        // therefore refused.
        dlg.Validate = () => !Services.TaxCalculator.IsValidMxik(mxik()) || !Services.TaxCalculator.IsValidPackageCode(package())
            ? "MXIK kodi 17 ta raqam, o'lchov birligi kodi esa 10 tagacha raqam bo'lishi kerak."
            : store.Data.Menu.Any(m => m.Id != item.Id && m.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase) && m.Price == price())
                ? $"\"{item.Name}\" {Money(price())} narxda allaqachon bor."
                : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The old price is captured before it is overwritten so the audit text can show both the
        // old and the new value.
        var oldPrice = item.Price;
        item.Price = price();
        item.SoldByWeight = sellByWeight();
        item.MxikCode = mxik();
        item.PackageCode = package();
        item.PrinterGroup = printer().Value;
        // Only the Russian name is trimmed; the tax codes are stored exactly as the dialog returns
        // them.
        item.NameRu = nameRu().Trim();
        Audit("MENU_EDIT", "MENU", $"{item.Name}: {Money(oldPrice)} -> {Money(item.Price)}{(item.SoldByWeight ? " / kg" : "")}; {item.PrinterGroup}");
        store.Save();
        // Category lists are not re-rendered because this dialog cannot change the name or the
        // category.
        RefreshAdmin();
        RenderMenu();
        RefreshStock();
    }

    /// <summary>
    /// Creates a category with a case-insensitively unique name. As in `AddMenuItem_Click`,
    /// `Priority` is set to the new id and the row holds 4 items.
    /// </summary>
    private void AddCategory_Click(object s, RoutedEventArgs e)
    {
        var dlg = new FormDialog("Yangi kategoriya") { Owner = this };
        var name = dlg.AddText("Kategoriya nomi", "", true, maxLength: 80);
        var printer = dlg.AddChoice("Qaysi printerga chiqadi", PrinterGroupOption.All, p => p.Title);
        dlg.Validate = () =>
            store.Data.Categories.Any(c => c.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu kategoriya allaqachon bor." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var id = NextId(store.Data.Categories, c => c.Id);
        store.Data.Categories.Add(new MenuCategory { Id = id, Name = name(), Priority = id, ItemsPerRow = 4, PrinterGroup = printer().Value });
        Audit("CATEGORY_ADD", "MENU", name());
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Renames a category and sets its row width (limited to 2 to 8) and printer group. The new
    /// printer group is then pushed down to its dishes.
    /// </summary>
    private void EditCategory_Click(object s, RoutedEventArgs e)
    {
        var category = SelectedFromList(AdminCategoriesList, store.Data.Categories, c => c.Id, "Kategoriyani tanlang.");
        if (category == null)
        {
            return;
        }

        var dlg = new FormDialog("Kategoriyani tahrirlash", category.Name) { Owner = this };
        var name = dlg.AddText("Kategoriya nomi", category.Name, true, maxLength: 80);
        var columns = dlg.AddNumber("Bir qatordagi taomlar soni", category.ItemsPerRow, 2, 8, false);
        var printer = dlg.AddChoice("Qaysi printerga chiqadi", PrinterGroupOption.All, p => p.Title, PrinterGroupOption.Of(category.PrinterGroup), "O'zgartirilsa, shu kategoriyadagi barcha taomlarga qo'llanadi.");
        // The rename check leaves out this category by `Id`, so saving it with its own name, even
        // in different case, passes.
        dlg.Validate = () => store.Data.Categories.Any(c => c.Id != category.Id && c.Name.Equals(name(), StringComparison.OrdinalIgnoreCase))
            ? "Bu nomli kategoriya allaqachon bor." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Dishes point to their category by name string, not by id, so the old name is needed to
        // find them after the rename.
        var oldName = category.Name;
        category.Name = name();
        category.ItemsPerRow = (int)columns();
        category.PrinterGroup = printer().Value;
        // Every dish whose category matches the old name gets the new name and the category's
        // printer group. This replaces any printer group set earlier for a single dish, even when
        // only the row width was changed.
        foreach (var item in store.Data.Menu.Where(x => x.Category.Equals(oldName, StringComparison.OrdinalIgnoreCase)))
        {
            item.Category = category.Name;
            item.PrinterGroup = category.PrinterGroup;
        }

        // The audit detail shows "old -> new" only when the name actually changed.
        Audit("CATEGORY_EDIT", "MENU", oldName == category.Name ? category.Name : oldName + " -> " + category.Name);
        store.Save();
        RefreshAdmin();
        RenderCategories();
        RenderMenu();
    }

    /// <summary>
    /// Adds an ingredient category whose name must be unique, ignoring case.
    /// </summary>
    private void AddIngredientCategory_Click(object s, RoutedEventArgs e)
    {
        var dlg = new FormDialog("Ingredient kategoriyasi") { Owner = this };
        var name = dlg.AddText("Nomi", "", true, maxLength: 80);
        dlg.Validate = () =>
            store.Data.IngredientCategories.Any(x => x.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu kategoriya mavjud." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        store.Data.IngredientCategories.Add(new IngredientCategory { Id = NextId(store.Data.IngredientCategories, x => x.Id), Name = name() });
        Audit("ING_CATEGORY_ADD", "INGREDIENT", name());
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Adds a unit of measure. Only the symbol must be unique, so two units may share a full name
    /// if their symbols differ.
    /// </summary>
    private void AddUnit_Click(object s, RoutedEventArgs e)
    {
        var dlg = new FormDialog("O'lchov birligi") { Owner = this };
        var name = dlg.AddText("To'liq nomi", "", true, maxLength: 80, hint: "Masalan: Kilogramm");
        var symbol = dlg.AddText("Qisqa belgisi", "", true, maxLength: 10, hint: "Masalan: kg, gr, l, dona");
        dlg.Validate = () =>
            store.Data.Units.Any(x => x.Symbol.Equals(symbol(), StringComparison.OrdinalIgnoreCase)) ? "Bu o'lchov birligi mavjud." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        store.Data.Units.Add(new UnitDefinition { Id = NextId(store.Data.Units, x => x.Id), Name = name(), Symbol = symbol() });
        Audit("UNIT_ADD", "INGREDIENT", symbol());
        store.Save();
        RefreshAdmin();
    }

    private void AddIngredient_Click(object s, RoutedEventArgs e)
    {
        // An ingredient takes its `UnitId` from the unit choice, so the dialog is not opened until
        // at least one unit exists.
        if (store.Data.Units.Count == 0)
        {
            Services.Msg.Show("Avval o'lchov birligini qo'shing.", "CYLABEX");
            return;
        }
        var dlg = new FormDialog("Yangi ingredient") { Owner = this };
        var name = dlg.AddText("Nomi", "", true, maxLength: 80);
        var unit = dlg.AddChoice("O'lchov birligi", store.Data.Units, u => $"{u.Name} ({u.Symbol})");
        var type = dlg.AddChoice("Turi", IngredientTypes, t => t);
        var category = dlg.AddChoice("Kategoriya", store.Data.IngredientCategories, c => c.Name);
        var qty = dlg.AddNumber("Boshlang'ich qoldiq", 0, 0, 1_000_000, false);
        dlg.Validate = () =>
            store.Data.Ingredients.Any(x => x.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu ingredient allaqachon bor." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The stored ingredient keeps only the ids of the chosen unit and category, not their
        // names.
        store.Data.Ingredients.Add(new Ingredient
        {
            Id = NextId(store.Data.Ingredients, x => x.Id),
            Name = name(),
            CategoryId = category().Id,
            UnitId = unit().Id,
            Type = type(),
            StockQty = qty()
        });
        Audit("INGREDIENT_ADD", "INGREDIENT", name());
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Sets an ingredient's stock to an absolute value and logs the change as an
    /// `IngredientStockMovement`.
    /// </summary>
    private void AdjustIngredient_Click(object s, RoutedEventArgs e)
    {
        var ingredient = SelectedFromList(AdminIngredientsList, store.Data.Ingredients, i => i.Id, "Ingredientni tanlang.");
        if (ingredient == null)
        {
            return;
        }

        // If the ingredient's unit id no longer matches any unit, an empty symbol is used in the
        // labels and in the movement record.
        var unit = store.Data.Units.FirstOrDefault(u => u.Id == ingredient.UnitId)?.Symbol ?? "";
        var dlg = new FormDialog("Ingredient qoldig'i", $"{ingredient.Name} — hozir {ingredient.StockQty:0.###} {unit}") { Owner = this };
        var qty = dlg.AddNumber($"Yangi qoldiq ({unit})", ingredient.StockQty, 0, 1_000_000, false);
        var reason = dlg.AddText("Sabab", "Inventarizatsiya", false, maxLength: 80);
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // `before` is read before the assignment so the movement stores a consistent triple. For
        // example, 2.5 changed to 1.75 records `Delta` -0.75 and `AfterQty` 1.75.
        var before = ingredient.StockQty;
        ingredient.StockQty = qty();
        store.Data.IngredientStockMovements.Add(new IngredientStockMovement
        {
            IngredientId = ingredient.Id,
            IngredientName = ingredient.Name,
            BeforeQty = before,
            Delta = ingredient.StockQty - before,
            AfterQty = ingredient.StockQty,
            Unit = unit,
            Reason = string.IsNullOrWhiteSpace(reason()) ? "Qo'lda tuzatildi" : reason(),
            User = store.CurrentUser?.Name ?? "-"
        });
        // The `0.###` format prints up to three decimals and drops trailing zeros.
        Audit("INGREDIENT_ADJUST", "INGREDIENT", $"{ingredient.Name}: {before:0.###} -> {ingredient.StockQty:0.###}");
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Creates an empty recipe. Candidates are dishes with no recipe plus ingredients whose `Type`
    /// contains "Yarim", ignoring case, that are not yet a recipe target. Each product can
    /// therefore get at most one recipe.
    /// </summary>
    private void AddRecipe_Click(object s, RoutedEventArgs e)
    {
        var targets = store.Data.Menu
            .Where(m => !store.Data.Recipes.Any(r => r.MenuItemId == m.Id))
            .Select(m => new RecipeTarget(m.Name + "  •  " + Money(m.Price) + "  •  taom", m, null))
            .Concat(store.Data.Ingredients
                .Where(i => i.Type.Contains("Yarim", StringComparison.OrdinalIgnoreCase) && !store.Data.Recipes.Any(r => r.TargetIngredientId == i.Id))
                .Select(i => new RecipeTarget(i.Name + "  •  yarim tayyor", null, i)))
            .ToList();
        // If every candidate already has a recipe, the handler shows a message instead of an empty
        // dialog.
        if (targets.Count == 0)
        {
            Services.Msg.Show("Retseptsiz taom yoki yarim tayyor mahsulot qolmagan.", "CYLABEX");
            return;
        }

        var dlg = new FormDialog("Yangi retsept", "Retsept qaysi mahsulot uchun?") { Owner = this };
        var target = dlg.AddChoice("Mahsulot", targets, t => t.Title);
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var selected = target();
        // Exactly one of `MenuItemId` and `TargetIngredientId` is set; the other stays 0, meaning
        // no target of that kind. The recipe copies its target's name. No lines are added here,
        // and no audit entry is written.
        store.Data.Recipes.Add(new RecipeDefinition
        {
            Id = NextId(store.Data.Recipes, r => r.Id),
            MenuItemId = selected.Menu?.Id ?? 0,
            TargetIngredientId = selected.Semi?.Id ?? 0,
            Name = selected.Menu?.Name ?? selected.Semi?.Name ?? ""
        });
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Adds an ingredient line to the selected recipe, or replaces it. The amount is per portion in
    /// the ingredient's own unit, with a loss percentage from 0 to 100.
    /// </summary>
    private void AddRecipeLine_Click(object s, RoutedEventArgs e)
    {
        var recipe = SelectedFromList(AdminRecipesList, store.Data.Recipes, r => r.Id, "Retseptni tanlang.");
        if (recipe == null)
        {
            return;
        }
        if (store.Data.Ingredients.Count == 0)
        {
            Services.Msg.Show("Avval ingredient qo'shing.", "CYLABEX");
            return;
        }
        var dlg = new FormDialog("Retseptga ingredient", recipe.Name) { Owner = this };
        // Ingredients are listed in name order and labelled with their unit symbol so the amount
        // can be entered in that unit.
        var ingredient = dlg.AddChoice("Ingredient", store.Data.Ingredients.OrderBy(i => i.Name), i => $"{i.Name} ({UnitSymbol(i.UnitId)})");
        var qty = dlg.AddNumber("1 porsiya uchun miqdor", 0.1m, 0.0001m, 100000, false, hint: "Ingredientning o'z o'lchov birligida (masalan 0,25 kg).");
        var loss = dlg.AddNumber("Yo'qotish (%)", 0, 0, 100, false, hint: "Tozalash / pishirishdagi yo'qotish.");
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var selected = ingredient();
        // Any existing line for the same ingredient is removed first. Adding it again therefore
        // replaces its quantity and loss, and a recipe never holds two lines for one ingredient.
        recipe.Lines.RemoveAll(l => l.IngredientId == selected.Id);
        recipe.Lines.Add(new RecipeLine { IngredientId = selected.Id, Quantity = qty(), LossPercent = loss() });
        store.Save();
        RefreshAdmin();
    }

    /// <summary>
    /// Sets a dish's countable stock to an absolute number of pieces.
    /// </summary>
    private void StockQty_Click(object s, RoutedEventArgs e)
    {
        var item = SelectedFromList(StockList, store.Data.Menu, m => m.Id, "Mahsulotni tanlang.");
        if (item == null)
        {
            return;
        }

        var dlg = new FormDialog("Ombor qoldig'i", $"{item.Name} — hozir {item.StockQty} dona") { Owner = this };
        var qty = dlg.AddNumber("Yangi qoldiq (dona)", item.StockQty, 0, 1_000_000, false);
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The cast to int drops any fractional part, so 12.7 becomes 12.
        var value = (int)qty();
        // `ApplyStockMovement` receives the difference, not the target value. For example, with 40
        // in stock, entering 25 passes -15.
        ApplyStockMovement(item, value - item.StockQty, "Qo'lda qoldiq tuzatildi");
        Audit("STOCK_ADJUST", "STOCK", $"{item.Name}: {value} dona");
        store.Save();
        RefreshStock();
        RefreshAdmin();
    }

    /// <summary>
    /// Adds a payment type with a name that is unique ignoring case. The default method is "Naqd
    /// pulsiz", and the account defaults to "Naqdsiz hisob".
    /// </summary>
    private void AddPaymentType_Click(object s, RoutedEventArgs e)
    {
        var dlg = new FormDialog("Yangi to'lov turi", "Masalan: Click, Payme, Uzum") { Owner = this };
        var name = dlg.AddText("Nomi", "", true, maxLength: 80);
        var method = dlg.AddChoice("Usul", PaymentMethods, m => m, "Naqd pulsiz", "Naqd — smena hisobida kassadagi pulga qo'shiladi.");
        // The account choice offers every existing payment type's account plus the default, and a
        // new account name can be typed.
        var account = dlg.AddEditableChoice("Hisob (schet)",
            store.Data.PaymentTypes.Select(p => p.Account).Append("Naqdsiz hisob"), "Naqdsiz hisob", true);
        dlg.Validate = () =>
            store.Data.PaymentTypes.Any(p => p.Name.Equals(name(), StringComparison.OrdinalIgnoreCase)) ? "Bu to'lov turi allaqachon bor." : null;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        store.Data.PaymentTypes.Add(new PaymentTypeDefinition
        {
            Id = NextId(store.Data.PaymentTypes, p => p.Id),
            Name = name(),
            Method = method(),
            Account = account()
        });
        store.Save();
        RefreshAdmin();
        // `RefreshDynamicPayments` runs after the save so the new payment type appears alongside
        // the others. No audit entry is written for it.
        RefreshDynamicPayments();
    }

    /// <summary>
    /// Opens the hall editor with null in place of an existing hall.
    /// </summary>
    private void AddHall_Click(object s, RoutedEventArgs e) => EditHall(null);
}

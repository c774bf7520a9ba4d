/*
 * Runs the admin page's section switching and its delete, toggle and role actions, all on the
 * shared store.Data and written back with store.Save. Most delete handlers follow one order: take
 * the selection from SelectedFromList, show any PosHelpers.DeleteRefusal, ask for confirmation,
 * write the audit record while the item still exists, remove it, save, then redraw every view that
 * lists it. Roles are added through two dialogs in a row, and edited by replacing the list entry
 * with the dialog's copy after a check that the last Admin right survives.
 */
using System.Windows;
using System.Windows.Controls;
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX;

/// <summary>Admin sahifasi: bo'limlar, o'chirish, to'lov turlari va rollar.</summary>
public partial class MainWindow
{
    /// <summary>Shows the section named by the button's Tag, hides the others and reloads the lists.</summary>
    private void AdminSection_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a Tag falls back to the employees section.
        var tag = (sender as FrameworkElement)?.Tag?.ToString() ?? "employees";
        var normal = (Style)FindResource("SettingsMenuBtn");
        var active = (Style)FindResource("SettingsMenuBtnActive");
        // Each entry ties a Tag value to its section and menu button; a tag that matches none
        // collapses every section and leaves every button in the normal style.
        foreach (var (name, section, button) in new (string, UIElement, Button)[]
                 {
                     ("employees", AdminEmployeesSection, AdminMenuEmployees),
                     ("foods", AdminFoodsSection, AdminMenuFoods),
                     ("categories", AdminCategoriesSection, AdminMenuCategories),
                     ("ingredients", AdminIngredientsSection, AdminMenuIngredients),
                     ("recipes", AdminRecipesSection, AdminMenuRecipes),
                     ("payments", AdminPaymentsSection, AdminMenuPayments),
                     ("halls", AdminHallsSection, AdminMenuHalls),
                     ("tables", AdminTablesSection, AdminMenuTables),
                     ("roles", AdminRolesSection, AdminMenuRoles),
                     ("stocksystem", AdminStockSystemSection, AdminMenuStockSystem),
                     ("control", AdminControlSection, AdminMenuControl)
                 })
        {
            section.Visibility = name == tag ? Visibility.Visible : Visibility.Collapsed;
            button.Style = name == tag ? active : normal;
        }
        // The lists are reloaded on every switch, so a section shows current data even when it was
        // already open.
        RefreshAdmin();
    }

    /// <summary>
    /// An unknown unit id yields an empty symbol rather than null, so callers can append it to text
    /// directly.
    /// </summary>
    private string UnitSymbol(int unitId) => store.Data.Units.FirstOrDefault(u => u.Id == unitId)?.Symbol ?? "";

    /// <summary>An ingredient's unit as the stock dialogs show it, e.g. "kg".</summary>
    private string IngredientUnit(Ingredient ingredient) => UnitSymbol(ingredient.UnitId);

    /// <summary>Shows the refusal, if any, and says whether there was one.</summary>
    private static bool Refused(string? refusal)
    {
        // Any non-null refusal counts, and the warning is shown before the true result makes the
        // caller return.
        if (refusal != null) Msg.Show(refusal, "CYLABEX", icon: MessageBoxImage.Warning);
        return refusal != null;
    }

    /// <summary>
    /// Only a Yes answer confirms; any other result cancels the delete.
    /// </summary>
    private static bool ConfirmDelete(string question) =>
        Msg.Show(question, "CYLABEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void DeleteMenuItem_Click(object s, RoutedEventArgs e)
    {
        // When nothing is selected the result is null and the handler returns.
        var item = SelectedFromList(AdminMenuList, store.Data.Menu, m => m.Id, "Avval taomni tanlang.");
        // The refusal check comes before the question, so the user is never asked to confirm a
        // delete that cannot go ahead.
        if (item == null || Refused(PosHelpers.DeleteRefusal(store.Data, item))) return;
        // Checked before asking, so the question can warn that the dish's recipe goes too.
        var hasRecipe = store.Data.Recipes.Any(r => r.MenuItemId == item.Id);
        if (!ConfirmDelete(item.Name + " taomi o'chirilsinmi?" + (hasRecipe ? " Uning retsepti ham o'chiriladi." : ""))) return;
        Audit("MENU_DELETE", "MENU", item.Name);
        // A recipe belongs to its dish; left behind it would point at nothing.
        store.Data.Recipes.RemoveAll(r => r.MenuItemId == item.Id);
        store.Data.Menu.Remove(item);
        store.Save();
        // The dish leaves the category view, the menu, the admin lists and the stock page, so each
        // is redrawn.
        RenderCategories();
        RenderMenu();
        RefreshAdmin();
        RefreshStock();
    }

    private void DeleteCategory_Click(object s, RoutedEventArgs e)
    {
        var category = SelectedFromList(AdminCategoriesList, store.Data.Categories, c => c.Id, "Kategoriyani tanlang.");
        if (category == null || Refused(PosHelpers.DeleteRefusal(store.Data, category))) return;
        if (!ConfirmDelete(category.Name + " kategoriyasi o'chirilsinmi?")) return;
        Audit("CATEGORY_DELETE", "MENU", category.Name);
        store.Data.Categories.Remove(category);
        store.Save();
        RefreshAdmin();
        RenderCategories();
        RenderMenu();
    }

    private void DeleteIngredient_Click(object s, RoutedEventArgs e)
    {
        var ingredient = SelectedFromList(AdminIngredientsList, store.Data.Ingredients, i => i.Id, "Ingredientni tanlang.");
        if (ingredient == null || Refused(PosHelpers.DeleteRefusal(store.Data, ingredient))) return;
        if (!ConfirmDelete(ingredient.Name + " ingredienti o'chirilsinmi?")) return;
        Audit("INGREDIENT_DELETE", "INGREDIENT", ingredient.Name);
        store.Data.Ingredients.Remove(ingredient);
        store.Save();
        RefreshAdmin();
        RefreshStock();
    }

    private void DeleteRecipe_Click(object s, RoutedEventArgs e)
    {
        var recipe = SelectedFromList(AdminRecipesList, store.Data.Recipes, r => r.Id, "Retseptni tanlang.");
        // Recipes go through no DeleteRefusal check; the confirmation is the only step between
        // selection and removal.
        if (recipe == null || !ConfirmDelete(recipe.Name + " retsepti o'chirilsinmi?")) return;
        Audit("RECIPE_DELETE", "INGREDIENT", recipe.Name);
        store.Data.Recipes.Remove(recipe);
        store.Save();
        RefreshAdmin();
    }

    private void TogglePaymentType_Click(object s, RoutedEventArgs e)
    {
        var type = SelectedFromList(AdminPaymentsList, store.Data.PaymentTypes, p => p.Id, "To'lov turini tanlang.");
        if (type == null) return;
        // Toggling flips the flag with no confirmation; the audit text records the new state.
        type.Active = !type.Active;
        Audit("PAYMENT_TYPE_STATUS", "PAYMENT", type.Name + ": " + (type.Active ? "FAOL" : "NOFAOL"));
        store.Save();
        RefreshAdmin();
        // RefreshDynamicPayments runs after every change to the payment types, here and on delete.
        RefreshDynamicPayments();
    }

    private void DeletePaymentType_Click(object s, RoutedEventArgs e)
    {
        var type = SelectedFromList(AdminPaymentsList, store.Data.PaymentTypes, p => p.Id, "To'lov turini tanlang.");
        if (type == null || !ConfirmDelete(type.Name + " to'lov turi o'chirilsinmi?")) return;
        Audit("PAYMENT_TYPE_DELETE", "PAYMENT", type.Name);
        store.Data.PaymentTypes.Remove(type);
        store.Save();
        RefreshAdmin();
        RefreshDynamicPayments();
    }

    private void DeleteHall_Click(object s, RoutedEventArgs e)
    {
        var hall = SelectedFromList(AdminHallsList, store.Data.Halls, x => x.Id, "Zalni tanlang.");
        if (hall == null || Refused(PosHelpers.DeleteRefusal(store.Data, hall))) return;
        if (!ConfirmDelete(hall.Name + " zali o'chirilsinmi?")) return;
        Audit("HALL_DELETE", "HALL", hall.Name);
        store.Data.Halls.Remove(hall);
        store.Save();
        RefreshAdmin();
        // Halls feed the hall filter and the table layout, so both are redrawn after the admin
        // lists.
        RefreshHallFilter();
        RenderTables();
    }

    private void DeleteTableDefinition_Click(object s, RoutedEventArgs e)
    {
        var table = SelectedFromList(AdminTablesList, store.Data.TableDefinitions, x => x.Id, "Stolni tanlang.");
        if (table == null || Refused(PosHelpers.DeleteRefusal(store.Data, table))) return;
        if (!ConfirmDelete(table.Name + " o'chirilsinmi?")) return;
        Audit("TABLE_DELETE", "TABLE", table.Name);
        store.Data.TableDefinitions.Remove(table);
        store.Save();
        RefreshAdmin();
        RenderTables();
    }

    private void AddRole_Click(object s, RoutedEventArgs e)
    {
        // Adding a role takes two dialogs, this one for the name and then RolePermissionsDialog
        // for its rights; cancelling either leaves Roles unchanged.
        var dlg = new FormDialog("Yangi rol", "Keyingi oynada rol huquqlarini belgilaysiz.", "DAVOM ETISH") { Owner = this };
        var name = dlg.AddText("Rol nomi", "", true, maxLength: 40);
        // name is read each time Validate runs; names are compared trimmed and ignoring case, so "
        // admin " is refused when "Admin" exists.
        dlg.Validate = () => store.Data.Roles.Any(r => r.Name.Equals(name().Trim(), StringComparison.OrdinalIgnoreCase)) ? "Bu rol allaqachon bor." : null;
        if (dlg.ShowDialog() != true) return;
        var permissions = new RolePermissionsDialog(new RoleProfile { Id = NextId(store.Data.Roles, r => r.Id), Name = name().Trim() }) { Owner = this };
        if (permissions.ShowDialog() != true) return;
        // The role is added only after both dialogs confirm, and the audit logs the name the
        // permissions dialog returned.
        store.Data.Roles.Add(permissions.Result);
        Audit("ROLE_ADD", "ROLE", permissions.Result.Name);
        store.Save();
        RefreshAdmin();
    }

    private void EditRole_Click(object s, RoutedEventArgs e)
    {
        if (AdminRolesList.SelectedItem is not RoleProfile role) { Msg.Show("Rolni tanlang.", "CYLABEX"); return; }
        var dlg = new RolePermissionsDialog(role) { Owner = this };
        // The position is taken so the edited copy can replace the role in place; if the role is
        // no longer in Roles the index is -1 and nothing is written.
        var index = store.Data.Roles.IndexOf(role);
        if (dlg.ShowDialog() != true || index < 0) return;
        // This runs after the dialog but before anything is written, so a refused edit leaves the
        // stored role untouched.
        if (PosHelpers.LosesLastAdmin(store.Data, role, dlg.Result))
        {
            Msg.Show("Bu yagona Admin huquqli rol: Admin huquqini olib bo'lmaydi.", "CYLABEX", icon: MessageBoxImage.Warning);
            return;
        }
        // The dialog hands back a copy; it takes the role's place, keeping fields this version doesn't know.
        dlg.Result.ExtraFields = role.ExtraFields;
        store.Data.Roles[index] = dlg.Result;
        // The audit uses the role's name from before the edit.
        Audit("ROLE_EDIT", "ROLE", role.Name);
        store.Save();
        RefreshAdmin();
        // ApplyPermissions runs only after an edit here, not after adding or deleting a role.
        ApplyPermissions();
    }

    private void DeleteRole_Click(object s, RoutedEventArgs e)
    {
        if (AdminRolesList.SelectedItem is not RoleProfile role) { Msg.Show("Rolni tanlang.", "CYLABEX"); return; }
        // The || order means the confirmation is asked only when DeleteRefusal returned null.
        if (Refused(PosHelpers.DeleteRefusal(store.Data, role)) || !ConfirmDelete(role.Name + " roli o'chirilsinmi?")) return;
        Audit("ROLE_DELETE", "ROLE", role.Name);
        store.Data.Roles.Remove(role);
        store.Save();
        RefreshAdmin();
    }
}

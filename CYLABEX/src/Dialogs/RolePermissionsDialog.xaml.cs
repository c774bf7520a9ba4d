/*
 * Edits a copy of a role's permission flags through a set of checkboxes. The constructor clones
 * the incoming profile into Result and fills the boxes from that copy, so the caller's object is
 * not changed here. The select-all and clear-all buttons set every box at once. Save writes the
 * box states back into Result and ends the dialog with true; Cancel ends it with false and leaves
 * Result holding the cloned values.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX.Dialogs;

/// <summary>
/// Lavozimga biriktirilgan ruxsatlarni tahrirlash.
/// </summary>
public partial class RolePermissionsDialog : Window
{
    /// <summary>
    /// After Cancel this still holds the cloned values, so callers should check the dialog result
    /// before reading it.
    /// </summary>
    public RoleProfile Result { get; private set; }

    public RolePermissionsDialog(RoleProfile source)
    {
        InitializeComponent();
        Loaded += (_, _) => LocalizationService.TranslateWindow(this);
        // The clone must exist before LoadFrom, because the boxes are filled from Result rather
        // than from source.
        Result = Clone(source);
        RoleNameText.Text = source.Name + " roli uchun ruxsatlarni tanlang";
        LoadFrom(Result);
    }

    /// <summary>
    /// Copies Id, Name and twenty permission flags one by one. A flag added to RoleProfile but not
    /// listed here gets the default of a new RoleProfile in the copy, and Save then writes that
    /// default back.
    /// </summary>
    private static RoleProfile Clone(RoleProfile r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        CanOrder = r.CanOrder,
        CanCashier = r.CanCashier,
        CanShift = r.CanShift,
        CanReports = r.CanReports,
        CanKitchen = r.CanKitchen,
        CanStock = r.CanStock,
        CanAdmin = r.CanAdmin,
        CanSettings = r.CanSettings,
        CanCancelOrder = r.CanCancelOrder,
        CanMoveTable = r.CanMoveTable,
        CanReprint = r.CanReprint,
        CanDiscount = r.CanDiscount,
        CanEditServicePercent = r.CanEditServicePercent,
        CanEditOtherWaiterOrders = r.CanEditOtherWaiterOrders,
        CanDeletePaidOrder = r.CanDeletePaidOrder,
        CanManagePayments = r.CanManagePayments,
        CanFinance = r.CanFinance,
        CanManageEmployees = r.CanManageEmployees,
        CanManageCatalog = r.CanManageCatalog,
        CanManageInventory = r.CanManageInventory,
    };

    /// <summary>
    /// Mirrors SaveTo flag for flag. Three box names differ from their properties:
    /// CanEditServiceCheck, CanOtherWaiterCheck and CanDeletePaidCheck.
    /// </summary>
    private void LoadFrom(RoleProfile r)
    {
        CanOrderCheck.IsChecked = r.CanOrder;
        CanCashierCheck.IsChecked = r.CanCashier;
        CanShiftCheck.IsChecked = r.CanShift;
        CanReportsCheck.IsChecked = r.CanReports;
        CanKitchenCheck.IsChecked = r.CanKitchen;
        CanStockCheck.IsChecked = r.CanStock;
        CanAdminCheck.IsChecked = r.CanAdmin;
        CanSettingsCheck.IsChecked = r.CanSettings;
        CanCancelOrderCheck.IsChecked = r.CanCancelOrder;
        CanMoveTableCheck.IsChecked = r.CanMoveTable;
        CanReprintCheck.IsChecked = r.CanReprint;
        CanDiscountCheck.IsChecked = r.CanDiscount;
        CanEditServiceCheck.IsChecked = r.CanEditServicePercent;
        CanOtherWaiterCheck.IsChecked = r.CanEditOtherWaiterOrders;
        CanDeletePaidCheck.IsChecked = r.CanDeletePaidOrder;
        CanManagePaymentsCheck.IsChecked = r.CanManagePayments;
        CanFinanceCheck.IsChecked = r.CanFinance;
        CanManageEmployeesCheck.IsChecked = r.CanManageEmployees;
        CanManageCatalogCheck.IsChecked = r.CanManageCatalog;
        CanManageInventoryCheck.IsChecked = r.CanManageInventory;
    }

    private void SaveTo(RoleProfile r)
    {
        // Comparing with true turns an unchecked or indeterminate (null) box into false, so a
        // permission is granted only by an explicit tick.
        r.CanOrder = CanOrderCheck.IsChecked == true;
        r.CanCashier = CanCashierCheck.IsChecked == true;
        r.CanShift = CanShiftCheck.IsChecked == true;
        r.CanReports = CanReportsCheck.IsChecked == true;
        r.CanKitchen = CanKitchenCheck.IsChecked == true;
        r.CanStock = CanStockCheck.IsChecked == true;
        r.CanAdmin = CanAdminCheck.IsChecked == true;
        r.CanSettings = CanSettingsCheck.IsChecked == true;
        r.CanCancelOrder = CanCancelOrderCheck.IsChecked == true;
        r.CanMoveTable = CanMoveTableCheck.IsChecked == true;
        r.CanReprint = CanReprintCheck.IsChecked == true;
        r.CanDiscount = CanDiscountCheck.IsChecked == true;
        r.CanEditServicePercent = CanEditServiceCheck.IsChecked == true;
        r.CanEditOtherWaiterOrders = CanOtherWaiterCheck.IsChecked == true;
        r.CanDeletePaidOrder = CanDeletePaidCheck.IsChecked == true;
        r.CanManagePayments = CanManagePaymentsCheck.IsChecked == true;
        r.CanFinance = CanFinanceCheck.IsChecked == true;
        r.CanManageEmployees = CanManageEmployeesCheck.IsChecked == true;
        r.CanManageCatalog = CanManageCatalogCheck.IsChecked == true;
        r.CanManageInventory = CanManageInventoryCheck.IsChecked == true;
    }

    /// <summary>
    /// Lists the same twenty boxes in a different order, which does not matter for select or clear.
    /// A box left out here would be skipped by both buttons.
    /// </summary>
    private IEnumerable<CheckBox> AllChecks() => new[]
    {
        CanOrderCheck, CanCashierCheck, CanCancelOrderCheck, CanMoveTableCheck, CanReprintCheck,
        CanDiscountCheck, CanEditServiceCheck, CanOtherWaiterCheck, CanDeletePaidCheck, CanKitchenCheck,
        CanShiftCheck, CanReportsCheck, CanStockCheck, CanAdminCheck, CanSettingsCheck,
        CanManagePaymentsCheck, CanFinanceCheck, CanManageEmployeesCheck, CanManageCatalogCheck, CanManageInventoryCheck
    };

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in AllChecks()) c.IsChecked = true;
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in AllChecks()) c.IsChecked = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only Result is written, and only on this path, so the source profile stays as it was.
        SaveTo(Result);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/*
 * Handles the main window's navigation buttons, sign-out and title-bar controls. Each navigation
 * handler checks its access rules, switches the visible page with ShowPage and then refreshes that
 * page's data.
 */
using CYLABEX.Courier.Core;
using CYLABEX.Models;
using CYLABEX.Services;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CYLABEX;

public partial class MainWindow : Window
{
    private void NavAdmin_Click(object s, RoutedEventArgs e)
    {
        // Admin access depends only on the current role profile, with no plan-feature check.
        if (!CurrentRoleProfile().CanAdmin)
        {
            Msg.Show("Admin boshqaruvi uchun huquq yo'q.");
            return;
        }
        ShowPage(AdminPage);
        RefreshAdmin();
    }

    private void NavStock_Click(object s, RoutedEventArgs e)
    {
        // Checks run in order: plan feature, then the stock setting, then role permission. The
        // first failure shows its message and stops, so later messages never appear.
        if (!RequirePlan(PlanFeature.Stock)) return;
        if (!store.Data.Settings.StockSystemEnabled)
        {
            Msg.Show("Stok tizimi Admin bo'limida o'chirilgan.");
            return;
        }
        if (!CurrentRoleProfile().CanStock)
        {
            Msg.Show("Ombor uchun huquq yo'q.");
            return;
        }
        ShowPage(StockPage);
        RefreshStock();
    }

    private void NavSearch_Click(object s, RoutedEventArgs e) { ShowPage(SearchPage); RefreshGlobalSearch(); }
    private void Refresh_Click(object s, RoutedEventArgs e) => RefreshAll();
    private void MenuSearch_TextChanged(object s, TextChangedEventArgs e) => RenderMenu();
    /// <summary>
    /// Does the same steps as Logout_Click.
    /// </summary>
    private void ReturnWaiterToPin()
    {
        store.Logout();
        // Opening the PIN window before Close keeps a window open once this one closes.
        new PinWindow().Show();
        Close();
    }

    private void Logout_Click(object s, RoutedEventArgs e)
    {
        store.Logout();
        new PinWindow().Show();
        Close();
    }

    private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Switches between maximized and normal; from minimized it maximizes.
    /// </summary>
    private void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object s, RoutedEventArgs e)
    {
        // The window closes only when the user answers Yes.
        if (Msg.Show(LocalizationService.T("CYLABEX dasturini yopmoqchimisiz?"), "CYLABEX", MessageBoxButton.YesNo) == MessageBoxResult.Yes) Close();
    }
}

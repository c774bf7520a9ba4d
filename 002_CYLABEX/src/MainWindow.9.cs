using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

using UiMedia = System.Windows.Media;

namespace CYLABEX;

public partial class MainWindow
{
    private void SettingsSection_Click(object? sender, RoutedEventArgs e)
    {
        // A sender without a tag opens the restaurant section.
        var tag = (sender as Button)?.Tag?.ToString() ?? "restaurant";
        SetToggle(SettingsRestaurantSection, tag == "restaurant");
        SetToggle(SettingsPrintersSection, tag == "printers");
        SetToggle(SettingsReceiptSection, tag == "receipt");
        SetToggle(SettingsTvSection, tag == "tv");
        SetToggle(SettingsNetworkSection, tag == "network");
        SetToggle(SettingsUpdateSection, tag == "update");
        SetToggle(SettingsTaxSection, tag == "tax");
        SetToggle(SettingsQrSection, tag == "qrmenu");
        SetToggle(SettingsTelegramSection, tag == "telegram");
        SetToggle(SettingsWaiterSection, tag == "waiter");
        SetToggle(SettingsBotSection, tag == "bot");
        // Network diagnostics and bot settings are loaded only when their section is opened, not
        // at startup.
        if (tag == "network") RefreshNetworkDiagnostics();
        if (tag == "restaurant" || tag == "bot") LoadBotSettingsIntoUi();
    }

    private void SetToggle(UIElement? panel, bool show)
        => SetV(panel, show ? Visibility.Visible : Visibility.Collapsed);
}

/*
 * Drives the settings screen's Telegram controls and its receipt and kitchen-ticket previews for
 * the main window. Each Telegram handler calls the store and shows the result in a status text
 * block. A null problem or error string from the store means success; any other string is shown to
 * the user. The previews rebuild from the live control values whenever a style input changes:
 * inputs are collected into a settings object or style record, a fixed sample order is formatted
 * into text, and ReceiptVisual renders that text inside a Viewbox sized from the preview border's
 * width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Disables the clicked button for the whole lookup, and the finally block turns it back on,
    /// including after the early returns and after an exception. A non-null problem from the store
    /// is shown and ends the handler. An empty list gets its own hint message instead of clearing
    /// the combo box.
    /// </summary>
    private async void TelegramFindChats_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b) b.IsEnabled = false;
        TelegramReportStatusText.Text = "Qidirilmoqda...";
        try
        {
            var (chats, problem) = await store.FindTelegramChatsAsync();
            if (problem != null) { TelegramReportStatusText.Text = problem; return; }
            if (chats.Count == 0)
            {
                TelegramReportStatusText.Text = "Hech kim topilmadi. Oluvchi Telegram'da botingizni ochib /start bossin va QIDIRISH'ni qayta bosing (oxirgi 24 soat ichidagilar ko'rinadi).";
                return;
            }
            TelegramReportChatInput.ItemsSource = chats;
            TelegramReportChatInput.SelectedIndex = 0;
            // With exactly one chat it is already selected above, so the drop-down opens only when
            // there is a real choice to make.
            TelegramReportChatInput.IsDropDownOpen = chats.Count > 1;
            TelegramReportStatusText.Text = $"{chats.Count} ta odam topildi — keraklisini tanlang va SAQLASH bosing.";
        }
        finally { if (sender is Button bb) bb.IsEnabled = true; }
    }

    /// <summary>
    /// The plan check runs before anything is read or saved. The recipient may be empty, which the
    /// final status message treats as valid: it reports that no recipient is set. If the store
    /// returns an error, the handler shows a warning and stops there, so the backup checkbox below
    /// is not saved either.
    /// </summary>
    private void TelegramReportSave_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePlan(PlanFeature.TelegramReports)) return;
        var picked = TelegramReportChatInput.SelectedItem as TelegramBotApi.Chat;
        // A chat picked from the list wins. Otherwise the typed text is trimmed and used as the
        // id, and the next line reuses that id as the label. For example, typing " 12345 " gives
        // both id and label "12345". With no selection and no text, the id is an empty string.
        var id = picked?.Id ?? (TelegramReportChatInput.Text ?? "").Trim();
        var label = picked?.Title ?? id;
        var err = store.SaveTelegramReportSettings(id, label,
            TelegramReportZInput.IsChecked == true,
            TelegramReportDailyInput.IsChecked == true,
            TelegramReportTimeInput.Text,
            TelegramReportAlertsInput.IsChecked == true);
        if (err != null) { Msg.Show(err, "CYLABEX", icon: MessageBoxImage.Warning); return; }
        // The backup flag lives on the node settings and is saved through NodeSettingsService.
        // This is a separate step from SaveTelegramReportSettings, and it runs only after that
        // call succeeds.
        store.Node.TelegramBackup = TelegramBackupInput.IsChecked == true;
        NodeSettingsService.Save(store.Node);
        AppLog.Info($"Telegram hisobot oluvchisi o'zgartirildi ({store.CurrentUser?.Name}): {label}");
        RefreshTelegramSettings();
        TelegramReportStatusText.Text = string.IsNullOrEmpty(id)
            ? "Saqlandi. Oluvchi tanlanmagan — hisobotlar yuborilmaydi."
            : "Saqlandi. Hisobotlar shu odamga yuboriladi.";
    }

    /// <summary>
    /// Same button-disable and status pattern as the chat search, but it sends a test message to
    /// the saved report recipient rather than to the delivery channel.
    /// </summary>
    private async void TelegramReportTest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button bb) bb.IsEnabled = false;
        TelegramReportStatusText.Text = "Test xabar yuborilmoqda...";
        try
        {
            var problem = await store.SendTelegramReportTestAsync();
            TelegramReportStatusText.Text = problem == null
                ? "Test xabar oluvchiga yuborildi ✓"
                : "Yuborilmadi: " + problem;
        }
        finally { if (sender is Button b2) b2.IsEnabled = true; }
    }

    /// <summary>
    /// Turning delivery on is gated by the plan. If the plan check fails, the checkbox is reset and
    /// nothing is saved. Turning it off needs no plan check. After saving, the handler waits and
    /// then reads the store's TelegramStatus again.
    /// </summary>
    private async void TelegramSave_Click(object sender, RoutedEventArgs e)
    {
        if (TelegramEnabledInput.IsChecked == true && !RequirePlan(PlanFeature.Delivery))
        {
            TelegramEnabledInput.IsChecked = false;
            return;
        }
        var err = store.SaveTelegramSettings(TelegramEnabledInput.IsChecked == true,
                                             TelegramTokenInput.Password,
                                             TelegramChatInput.Text);
        if (err != null) { Msg.Show(err, "CYLABEX", icon: MessageBoxImage.Warning); return; }
        AppLog.Info($"Telegram sozlamalari o'zgartirildi ({store.CurrentUser?.Name}): {(store.Node.TelegramEnabled ? "yoqilgan" : "o'chirilgan")}, kanal {store.Node.TelegramChatId}");
        RefreshTelegramSettings();
        TelegramStatusText.Text = "Saqlandi. Holat bir necha soniyada yangilanadi...";
        // The wait is one TelegramDeliveryNotifier.Interval plus one second; an interval of 5
        // seconds, for example, means a 6-second wait before the status is re-read.
        await Task.Delay(TelegramDeliveryNotifier.Interval + TimeSpan.FromSeconds(1));
        // The status text is overwritten only while the Telegram section is still visible. If the
        // user has moved to another section during the delay, the label is left as it was.
        if (SettingsTelegramSection.Visibility == Visibility.Visible)
            TelegramStatusText.Text = store.TelegramStatus;
    }

    private async void TelegramTest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b) b.IsEnabled = false;
        TelegramStatusText.Text = "Test xabar yuborilmoqda...";
        try
        {
            var problem = await store.SendTelegramTestAsync();
            TelegramStatusText.Text = problem == null
                ? "Test xabar kanalga yuborildi ✓"
                : "Yuborilmadi: " + problem;
        }
        finally { if (sender is Button bb) bb.IsEnabled = true; }
    }

    private void ReceiptStyle_Changed(object sender, RoutedEventArgs e)
    {
        UpdateReceiptPaperPreview();
    }

    private void ReceiptStyle_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateReceiptPaperPreview();
    }

    /// <summary>
    /// Shows the logo file from the path box if it exists, and otherwise the logo bundled as an
    /// application resource. Any exception while creating either image clears the preview rather
    /// than letting the error escape.
    /// </summary>
    private void LoadSettingsLogoPreview()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(LogoPathInput.Text) && File.Exists(LogoPathInput.Text))
            {
                SettingsLogoPreview.Source = new BitmapImage(new Uri(LogoPathInput.Text, UriKind.Absolute));
            }
            else
            {
                SettingsLogoPreview.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/CYLABEX_logo.png", UriKind.Absolute));
            }
        }
        catch
        {
            SettingsLogoPreview.Source = null;
        }
    }

    /// <summary>
    /// Builds settings for the preview purely from the current controls, without reading or
    /// changing the saved settings. Index mappings: paper width index 1 means 58mm and anything
    /// else 80mm. Line spacing and logo size treat index 0 and index 2 as the two extremes, and any
    /// other index, including -1, as the middle value. The font falls back to Consolas, and the
    /// size falls back to 10 when the selected text does not parse.
    /// </summary>
    private AppSettings ReceiptPreviewSettings()
    {
        return new AppSettings
        {
            RestaurantName = string.IsNullOrWhiteSpace(RestaurantNameInput.Text) ? "CYLABEX Restaurant" : RestaurantNameInput.Text.Trim(),
            ReceiptPaperWidth = ReceiptPaperWidthInput.SelectedIndex == 1 ? "58mm" : "80mm",
            ReceiptHeaderText = ReceiptHeaderInput.Text.Trim(),
            ReceiptFooterText = ReceiptFooterInput.Text.Trim(),
            ReceiptPhone = ReceiptPhoneInput.Text.Trim(),
            ReceiptAddress = ReceiptAddressInput.Text.Trim(),

            ReceiptShowRestaurantName = ReceiptShowRestaurantInput.IsChecked == true,
            ReceiptShowReceiptNo = ReceiptShowNoInput.IsChecked == true,
            ReceiptShowDateTime = ReceiptShowDateInput.IsChecked == true,
            ReceiptShowReference = ReceiptShowReferenceInput.IsChecked == true,
            ReceiptShowWaiter = ReceiptShowWaiterInput.IsChecked == true,
            ReceiptShowCashier = ReceiptShowCashierInput.IsChecked == true,
            ReceiptShowPaymentType = ReceiptShowPaymentInput.IsChecked == true,
            ReceiptShowService = ReceiptShowServiceInput.IsChecked == true,
            ReceiptFontFamily = (ReceiptFontFamilyInput.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Consolas",
            ReceiptFontSize = NumberParser.TryParseDouble((ReceiptFontSizeInput.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var fs) ? fs : 10.0,
            ReceiptBold = ReceiptFontWeightInput.SelectedIndex == 1,
            ReceiptTextAlignment = ReceiptTextAlignInput.SelectedIndex == 1 ? "Center" : "Left",
            ReceiptLineSpacing = ReceiptLineSpacingInput.SelectedIndex == 0 ? "Compact" : (ReceiptLineSpacingInput.SelectedIndex == 2 ? "Wide" : "Normal"),
            ReceiptBackground = ReceiptBackgroundInput.SelectedIndex == 1 ? "LightGray" : "White",
            ReceiptLogoSize = ReceiptLogoSizeInput.SelectedIndex == 0 ? "Small" : (ReceiptLogoSizeInput.SelectedIndex == 2 ? "Large" : "Medium")
        };
    }

    /// <summary>
    /// Formats a customer receipt for a fixed three-item sample order, using the live settings
    /// above and fixed receipt number, table, cashier, waiter and payment values.
    /// </summary>
    private string BuildReceiptPreviewText()
    {
        var settings = ReceiptPreviewSettings();

        var lines = new List<OrderLine>
        {
            new OrderLine { Name = "Osh", Qty = 2, Price = 35000 },
            new OrderLine { Name = "Achchiq-chuchuk", Qty = 1, Price = 12000 },
            new OrderLine { Name = "Choy", Qty = 1, Price = 5000 }
        };

        var subTotal = lines.Sum(x => x.Sum);
        // The service percent comes from the input box when it parses, otherwise from the stored
        // settings. For example, a subtotal of 100000 with 10 entered gives a service amount of
        // 10000 and a total of 110000.
        var servicePercent = NumberParser.TryParseDecimal(ServicePercentInput.Text, out var percent) ? percent : store.Data.Settings.ServicePercent;
        var serviceAmount = subTotal * (servicePercent / 100m);
        var total = subTotal + serviceAmount;

        return ReceiptFormatter.CustomerReceipt(settings, "CHK-000128", "Stol 7", "Admin", "Sardor", "Naqd", lines, subTotal, servicePercent, serviceAmount, total);
    }

    private void UpdateReceiptPaperPreview()
    {
        // Returns early when any of these controls is still null, so change events raised while
        // the window is being built do nothing.
        if (ReceiptPaperPreviewText == null || ReceiptPaperPreviewBorder == null || ReceiptPaperWidthInput == null || ReceiptFontFamilyInput == null)
            return;

        var is58 = ReceiptPaperWidthInput.SelectedIndex == 1;

        // The paper preview is 270 wide for 58mm and 365 for 80mm. The receipt visual itself is
        // built at 170 or 270, and the Viewbox, 26 narrower than the border, scales it uniformly
        // to fit.
        ReceiptPaperPreviewBorder.Width = is58 ? 270 : 365;

        var fontFamily = (ReceiptFontFamilyInput.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Consolas";
        // The font, size and spacing are read here with the same fallbacks as
        // ReceiptPreviewSettings, so the rendering style matches the formatted text.
        var fontSize = NumberParser.TryParseDouble((ReceiptFontSizeInput.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var fs) ? fs : 10.0;
        var spacing = ReceiptLineSpacingInput.SelectedIndex == 0 ? "Compact" : (ReceiptLineSpacingInput.SelectedIndex == 2 ? "Wide" : "Normal");

        ReceiptPaperPreviewBorder.Child = new Viewbox
        {
            Tag = "NoTranslate",
            Child = ReceiptVisual.Build(BuildReceiptPreviewText(),
                                        fontFamily,
                                        fontSize,
                                        ReceiptFontWeightInput.SelectedIndex == 1,
                                        spacing,
                                        is58 ? 170 : 270),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Width = ReceiptPaperPreviewBorder.Width - 26
        };

        // Index 1 selects a light grey paper, RGB 245 on each channel. Any other index gives
        // white.
        ReceiptPaperPreviewBorder.Background = ReceiptBackgroundInput.SelectedIndex == 1
            ? new SolidColorBrush(Color.FromRgb(245, 245, 245))
            : Brushes.White;
    }

    /// <summary>
    /// Refreshes both previews at once, for example after the restaurant name changes, since both
    /// the receipt and the kitchen ticket show it.
    /// </summary>
    private void PreviewReceipt_Click(object s, RoutedEventArgs e)
    {
        UpdateReceiptPaperPreview();
        UpdateKitchenPaperPreview();
    }

    /// <summary>
    /// Turns a spacing name back into a combo box index, ignoring case. Compact maps to 0 and Wide
    /// to 2, while null or any other value maps to 1. It is the reverse of SpacingOf.
    /// </summary>
    private static int SpacingIndex(string spacing) =>
        string.Equals(spacing, "Compact", StringComparison.OrdinalIgnoreCase) ? 0
        : string.Equals(spacing, "Wide", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    private static string SpacingOf(ComboBox c) =>
        c.SelectedIndex == 0 ? "Compact" : c.SelectedIndex == 2 ? "Wide" : "Normal";

    /// <summary>
    /// Gathers the kitchen inputs into one style record, used by the kitchen preview. Unlike the
    /// receipt, the font size falls back to 12 when the selected item does not parse.
    /// </summary>
    private WindowsPrinterService.KitchenStyle KitchenStyleFromInputs() => new(
        KitchenPaperWidthInput.SelectedIndex == 1 ? "58mm" : "80mm",
        (KitchenFontFamilyInput.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Consolas",
        NumberParser.TryParseDouble((KitchenFontSizeInput.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var v) ? v : 12,
        KitchenFontWeightInput.SelectedIndex == 1,
        SpacingOf(KitchenLineSpacingInput));

    private void KitchenStyle_Changed(object sender, RoutedEventArgs e)
    {
        UpdateKitchenPaperPreview();
    }

    private void UpdateKitchenPaperPreview()
    {
        // All six kitchen controls are checked, because the style record reads every one of them
        // and would fail on one that is not yet assigned.
        if (KitchenPaperPreviewBorder == null || KitchenPaperWidthInput == null || KitchenFontFamilyInput == null
            || KitchenFontSizeInput == null || KitchenFontWeightInput == null || KitchenLineSpacingInput == null)
            return;

        var style = KitchenStyleFromInputs();
        var is58 = style.PaperWidth == "58mm";
        KitchenPaperPreviewBorder.Width = is58 ? 270 : 365;

        var lines = new List<OrderLine>
        {
            new OrderLine { Name = "Hot-Dog", Qty = 3, Price = 17000 },
            new OrderLine { Name = "Kola 1.5 L", Qty = 1, Price = 15000 }
        };
        // The ticket uses the restaurant name field, or CYLABEX when that field is blank. The two
        // sample lines are formatted with the false flag and empty string shown here, then sized
        // with the same 270/365 and 170/270 widths as the receipt preview.
        var ticket = ReceiptFormatter.KitchenTicket(
            string.IsNullOrWhiteSpace(RestaurantNameInput.Text) ? "CYLABEX" : RestaurantNameInput.Text.Trim(),
            "Dastavka #4", "Sardor", lines, false, "");

        KitchenPaperPreviewBorder.Child = new Viewbox
        {
            Tag = "NoTranslate",
            Child = ReceiptVisual.Build(ticket, style.FontFamily, style.FontSize, style.Bold, style.LineSpacing,
                                        is58 ? 170 : 270),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Width = KitchenPaperPreviewBorder.Width - 26
        };
    }
}

/*
 * Drives the main window's global search, its printer lists and test prints, and its settings
 * screen. Search rows are built from menu items, open tables and deliveries in the store.
 * LoadSettings copies the saved restaurant settings and node configuration into the form controls,
 * then redraws the receipt, kitchen and logo previews. Test prints use the values currently in the
 * form, so unsaved edits can be tried on paper. Section buttons show one settings panel at a time.
 * The Waiter, Telegram and QR panels are reloaded from the store each time they open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CYLABEX.Models;
using CYLABEX.Services;
using CYLABEX.Courier.Core;

namespace CYLABEX;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the search list as anonymous rows with Type, Title, Sub and Extra. Menu items come
    /// first, then open tables, then deliveries. An empty query matches every record.
    /// </summary>
    private void RefreshGlobalSearch()
    {
        // A missing control or text gives an empty query. The query is lowercased so each Contains
        // check below ignores case, because the fields are lowercased too.
        var q = GlobalSearchInput?.Text?.Trim().ToLowerInvariant() ?? "";
        var rows = new List<object>();
        foreach (var mi in store.Data.Menu.Where(m => q == "" || m.Name.ToLowerInvariant().Contains(q) || m.Category.ToLowerInvariant().Contains(q)))
            rows.Add(new { Type = "TAOM", Title = mi.Name, Sub = mi.Category, Extra = Money(mi.Price) });
        // Only open tables are searched. The query is matched against the text "stol N", so "stol
        // 5" finds table 5 and table 50, and "5" also finds table 15.
        foreach (var t in store.Data.Tables.Where(t => t.IsOpen && (q == "" || $"stol {t.TableNo}".Contains(q) || t.Waiter.ToLowerInvariant().Contains(q))))
            rows.Add(new { Type = "STOL", Title = $"Stol {t.TableNo}", Sub = t.Waiter, Extra = Money(Grand(t)) });
        // For deliveries, the delivery type is also searchable, and it becomes the row's Type
        // label in upper case.
        foreach (var d in store.Data.Deliveries.Where(d => q == "" || d.Customer.ToLowerInvariant().Contains(q) || d.Phone.ToLowerInvariant().Contains(q) || d.Type.ToLowerInvariant().Contains(q)))
            rows.Add(new { Type = d.Type.ToUpperInvariant(), Title = d.Customer, Sub = d.Phone, Extra = Money(d.Total) });
        // Only the first 150 rows are kept. Because menu items are added first, a large menu can
        // push table and delivery rows past the cut.
        GlobalSearchList.ItemsSource = rows.Take(150).ToList();
    }

    private void GlobalSearch_TextChanged(object s, TextChangedEventArgs e) => RefreshGlobalSearch();

    /// <summary>
    /// Refills the cashier, kitchen and bar combo boxes with the installed Windows printers. When
    /// showResult is false, as in LoadSettings, both the count message and the error message are
    /// suppressed.
    /// </summary>
    private void RefreshInstalledPrinters(bool showResult = true)
    {
        try
        {
            // The typed or selected names are captured before the lists are replaced. They are
            // written back afterwards, so a printer name that is not installed still stays in the
            // box.
            var cashier = CashierPrinterInput.Text;
            var kitchen = KitchenPrinterInput.Text;
            var bar = BarPrinterInput.Text;
            var printers = WindowsPrinterService.GetInstalledPrinters().ToList();
            CashierPrinterInput.ItemsSource = printers;
            // Each combo gets its own copy of the list rather than sharing one collection
            // instance.
            KitchenPrinterInput.ItemsSource = printers.ToList();
            BarPrinterInput.ItemsSource = printers.ToList();
            CashierPrinterInput.Text = cashier;
            KitchenPrinterInput.Text = kitchen;
            BarPrinterInput.Text = bar;

            if (showResult)
            {
                Msg.Show(printers.Count > 0
                    ? $"{printers.Count} ta printer topildi."
                    : "Windows'da o'rnatilgan printer topilmadi.",
                    "CYLABEX",
                    MessageBoxButton.OK,
                    printers.Count > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            if (showResult)
                Msg.Show($"Printerlar ro'yxatini olishda xato:\n{ex.Message}", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshPrinters_Click(object s, RoutedEventArgs e) => RefreshInstalledPrinters();

    /// <summary>
    /// The role text controls styling. Only roles starting with "KASSA" (or equal to "Cashier")
    /// print with receipt styling; "OSHXONA" and "BAR" use the kitchen style.
    /// </summary>
    private void TestCashierPrinter_Click(object s, RoutedEventArgs e) => TestSelectedPrinter(CashierPrinterInput.Text, "KASSA / CHEK");
    private void TestKitchenPrinter_Click(object s, RoutedEventArgs e) => TestSelectedPrinter(KitchenPrinterInput.Text, "OSHXONA");
    private void TestBarPrinter_Click(object s, RoutedEventArgs e) => TestSelectedPrinter(BarPrinterInput.Text, "BAR");

    private void TestSelectedPrinter(string printerName, string role)
    {
        // A blank selection is rejected before any print attempt.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            Msg.Show("Avval printer tanlang.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Receipt style values come from ReceiptPreviewSettings, and the logo size is taken
            // from here in both branches.
            var settings = ReceiptPreviewSettings();
            // The typed restaurant name is used when it is present; otherwise the saved name is
            // used.
            var restaurant = string.IsNullOrWhiteSpace(RestaurantNameInput.Text) ? store.Data.Settings.RestaurantName : RestaurantNameInput.Text.Trim();
            if (role.StartsWith("KASSA", StringComparison.OrdinalIgnoreCase) || role.Equals("Cashier", StringComparison.OrdinalIgnoreCase))
            {
                WindowsPrinterService.PrintTestReceipt(
                    printerName.Trim(),
                    restaurant,
                    role,
                    settings.ReceiptPaperWidth,
                    settings.ReceiptFontFamily,
                    settings.ReceiptFontSize,
                    settings.ReceiptBold,
                    settings.ReceiptTextAlignment,
                    settings.ReceiptLineSpacing,
                    settings.ReceiptBackground,
                    settings.ReceiptLogoSize);
            }
            else
            {
                // Kitchen and bar tests take paper, font, weight and spacing from the kitchen
                // inputs. Alignment is fixed to "Left" and background to "White", whatever the
                // receipt settings say.
                var style = KitchenStyleFromInputs();
                WindowsPrinterService.PrintTestReceipt(printerName.Trim(), restaurant, role, style.PaperWidth, style.FontFamily, style.FontSize, style.Bold, "Left", style.LineSpacing, "White", settings.ReceiptLogoSize);
            }
            // This message only means PrintTestReceipt returned without an exception. Any
            // exception is shown as an error instead.
            Msg.Show($"Test chek Windows driver orqali '{printerName}' printeriga yuborildi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Msg.Show($"Test chek chiqarilmadi:\n{ex.Message}", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills every settings control from store.Data.Settings and store.Node. The three paper
    /// previews are redrawn only at the end, after all inputs they read have been set.
    /// </summary>
    private void LoadSettings()
    {
        var s = store.Data.Settings;
        LoadQrMenuSettings();
        RestaurantNameInput.Text = s.RestaurantName;
        ServicePercentInput.Text = s.ServicePercent.ToString("0.##");
        DeliveryFeeInput.Text = s.DefaultDeliveryFee.ToString("N0");
        DeliveryWarnInput.Text = s.DeliveryWarnMinutes.ToString();
        DeliveryLateInput.Text = s.DeliveryLateMinutes.ToString();
        TaxEnabledInput.IsChecked = s.TaxEnabled;
        TaxCompanyInput.Text = s.TaxCompanyName;
        TaxTinInput.Text = s.TaxPayerTin;
        TaxFiscalModuleInput.Text = s.TaxFiscalModule;
        TaxVatPayerInput.IsChecked = s.TaxVatPayer;
        TaxVatRateInput.Text = s.TaxVatRate.ToString("0.##");
        TaxDefaultMxikInput.Text = s.TaxDefaultMxik;
        TaxDefaultPackageInput.Text = s.TaxDefaultPackageCode;
        WaiterCommissionInput.Text = s.WaiterCommissionPercent.ToString("0.##");
        BonusPercentInput.Text = s.BonusPercent.ToString("0.##");
        QuickNotesInput.Text = s.QuickNotes;
        LogoPathInput.Text = s.LogoPath;
        // The printer lists are refreshed silently before the saved printer names are assigned.
        // That way the saved names overwrite whatever text the refresh restored.
        RefreshInstalledPrinters(false);
        CashierPrinterInput.Text = s.CashierPrinter;
        KitchenPrinterInput.Text = s.KitchenPrinter;
        BarPrinterInput.Text = s.BarPrinter;
        AutoPrintKitchenInput.IsChecked = s.AutoPrintKitchen;
        AutoPrintReceiptInput.IsChecked = s.AutoPrintReceipt;
        // The copy count is shown as at least 1; a stored 0 or a negative value appears as "1".
        ReceiptCopiesInput.Text = Math.Max(1, s.ReceiptCopies).ToString();
        // Only "58mm" (any case) selects index 1; every other stored width selects index 0.
        ReceiptPaperWidthInput.SelectedIndex = string.Equals(s.ReceiptPaperWidth, "58mm", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ReceiptHeaderInput.Text = s.ReceiptHeaderText;
        ReceiptFooterInput.Text = s.ReceiptFooterText;
        ReceiptTableHeaderInput.Text = s.ReceiptTableHeader;
        ReceiptTableFooterInput.Text = s.ReceiptTableFooter;
        ReceiptTakeawayHeaderInput.Text = s.ReceiptTakeawayHeader;
        ReceiptTakeawayFooterInput.Text = s.ReceiptTakeawayFooter;
        ReceiptDeliveryHeaderInput.Text = s.ReceiptDeliveryHeader;
        ReceiptDeliveryFooterInput.Text = s.ReceiptDeliveryFooter;
        ReceiptPhoneInput.Text = s.ReceiptPhone;
        ReceiptAddressInput.Text = s.ReceiptAddress;
        ReceiptShowRestaurantInput.IsChecked = s.ReceiptShowRestaurantName;
        ReceiptShowNoInput.IsChecked = s.ReceiptShowReceiptNo;
        ReceiptShowDateInput.IsChecked = s.ReceiptShowDateTime;
        ReceiptShowReferenceInput.IsChecked = s.ReceiptShowReference;
        ReceiptShowWaiterInput.IsChecked = s.ReceiptShowWaiter;
        ReceiptShowCashierInput.IsChecked = s.ReceiptShowCashier;
        ReceiptShowPaymentInput.IsChecked = s.ReceiptShowPaymentType;
        ReceiptShowServiceInput.IsChecked = s.ReceiptShowService;
        SelectComboByText(ReceiptFontFamilyInput, s.ReceiptFontFamily, 0);
        // The font size is rounded before matching item text, so 9.6 looks for "10". If no item
        // has that text, index 2 is selected.
        SelectComboByText(ReceiptFontSizeInput, Math.Round(s.ReceiptFontSize).ToString("0"), 2);
        ReceiptFontWeightInput.SelectedIndex = s.ReceiptBold ? 1 : 0;
        ReceiptTextAlignInput.SelectedIndex = string.Equals(s.ReceiptTextAlignment, "Center", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // "Compact" maps to 0, "Wide" to 2, and anything else, including empty, to the middle
        // index 1. The logo size below follows the same pattern with Small, Medium and Large.
        ReceiptLineSpacingInput.SelectedIndex = string.Equals(s.ReceiptLineSpacing, "Compact", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(s.ReceiptLineSpacing, "Wide", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        ReceiptBackgroundInput.SelectedIndex = string.Equals(s.ReceiptBackground, "LightGray", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Kitchen ticket style is derived from the same settings object through KitchenStyle.Of,
        // not read from separate fields here.
        var kitchenStyle = WindowsPrinterService.KitchenStyle.Of(s);
        KitchenPaperWidthInput.SelectedIndex = string.Equals(kitchenStyle.PaperWidth, "58mm", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        SelectComboByText(KitchenFontFamilyInput, kitchenStyle.FontFamily, 0);
        SelectComboByText(KitchenFontSizeInput, Math.Round(kitchenStyle.FontSize).ToString("0"), 2);
        KitchenFontWeightInput.SelectedIndex = kitchenStyle.Bold ? 1 : 0;
        KitchenLineSpacingInput.SelectedIndex = SpacingIndex(kitchenStyle.LineSpacing);
        ReceiptLogoSizeInput.SelectedIndex = string.Equals(s.ReceiptLogoSize, "Small", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(s.ReceiptLogoSize, "Large", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        AutoPrintCancelInput.IsChecked = s.AutoPrintCancelTicket;
        RequireShiftInput.IsChecked = s.RequireOpenShift;
        AutoUpdateInput.IsChecked = s.AutoCheckUpdates;
        TvPreparingTitleInput.Text = s.TvPreparingTitle;
        TvReadyTitleInput.Text = s.TvReadyTitle;
        TvMaxPreparingInput.Text = s.TvMaxPreparing.ToString();
        TvMaxReadyInput.Text = s.TvMaxReady.ToString();
        TvHideMinutesInput.Text = s.TvReadyHideMinutes.ToString();
        TvPreparingColorInput.Text = s.TvPreparingColor;
        TvReadyColorInput.Text = s.TvReadyColor;
        TvSoundEnabledInput.IsChecked = s.TvSoundEnabled;
        // Language index: "uz-Cyrl" gives 1, "ru-RU" gives 2, and any other value gives 0. The
        // theme and node mode also default to index 0.
        LanguageInput.SelectedIndex = store.Node.Language == "uz-Cyrl" ? 1 : store.Node.Language == "ru-RU" ? 2 : 0;
        ThemeInput.SelectedIndex = ThemeService.Normalize(store.Node.Theme) == "dark" ? 1 : 0;
        NodeModeInput.SelectedIndex = store.Node.Mode.Equals("Client", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ServerHostInput.Text = store.Node.ServerHost;
        ApiPortInput.Text = store.Node.ApiPort.ToString();
        AutoDiscoverInput.IsChecked = store.Node.AutoDiscover;
        CourierBridgeEnabledInput.IsChecked = s.CourierBridgeEnabled;
        CourierBridgeUrlInput.Text = s.CourierBridgeUrl;
        CourierBridgeStatusText.Text = store.CourierBridgeStatus;
        UpdateUrlInput.Text = store.Node.UpdateBaseUrl;
        NodeStatusText.Text = store.StatusLabel;
        // A server shows the path of its local database file; a client shows the URL of the server
        // it uses instead.
        SettingsDataPathText.Text = store.IsServer
            ? Path.Combine(AppPaths.DataRoot, "cylabex.db")
            : "Server: " + store.Node.ServerUrl;
        ClientKeyPanel.Visibility = store.IsServer ? Visibility.Visible : Visibility.Collapsed;
        // The client API key and the local IPv4 list are filled in only on a server, where the key
        // panel is visible.
        if (store.IsServer)
        {
            ClientApiKeyText.Text = store.Node.ApiKey;
            var ips = LocalIPv4Addresses();
            // Addresses are joined with a comma and two spaces, and the API port is appended. With
            // no address found, "aniqlanmadi" is shown before the port.
            ServerIpText.Text = (ips.Count > 0 ? string.Join(",  ", ips) : "aniqlanmadi") + $"   ·   port {store.Node.ApiPort}";
        }
        LoadSettingsLogoPreview();
        UpdateReceiptPaperPreview();
        UpdateKitchenPaperPreview();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose content equals value, ignoring case; entries that are
    /// not ComboBoxItem are skipped. With no match, fallbackIndex is clamped to the item range, so
    /// fallback 2 on a two-item combo selects 1.
    /// </summary>
    private static void SelectComboByText(ComboBox? combo, string value, int fallbackIndex)
    {
        if (combo == null) return;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        combo.SelectedIndex = Math.Clamp(fallbackIndex, 0, Math.Max(0, combo.Items.Count - 1));
    }

    /// <summary>
    /// Validates the tax form and returns null after showing a warning on the first failing check.
    /// The tuple field named stir carries the TIN text.
    /// </summary>
    private (bool enabled, string company, string stir, string module, bool vatPayer, decimal vatRate, string mxik, string package)? ReadTaxInputs()
    {
        var enabled = TaxEnabledInput.IsChecked == true;
        var tin = TaxTinInput.Text.Trim();
        var mxik = TaxDefaultMxikInput.Text.Trim();
        var package = TaxDefaultPackageInput.Text.Trim();
        // The VAT rate must parse and lie between 0 and 50 inclusive, so "12" passes and "51"
        // fails. This is checked even when tax is disabled.
        if (!NumberParser.TryParseDecimal(TaxVatRateInput.Text, out var vatRate) || vatRate < 0 || vatRate > 50)
        {
            Msg.Show("QQS stavkasi 0 dan 50 gacha bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // The TIN is only checked while tax is enabled, so a disabled form may hold any TIN text.
        if (enabled && !TaxCalculator.IsValidTin(tin))
        {
            Msg.Show("STIR 9 ta raqamdan iborat bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // The default MXIK and package codes are checked whether or not tax is enabled.
        if (!TaxCalculator.IsValidMxik(mxik) || !TaxCalculator.IsValidPackageCode(package))
        {
            Msg.Show("MXIK kodi 17 ta raqam, o'lchov birligi kodi esa 10 tagacha raqam bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return (enabled, TaxCompanyInput.Text.Trim(), tin, TaxFiscalModuleInput.Text.Trim(), TaxVatPayerInput.IsChecked == true, vatRate, mxik, package);
    }

    private void SettingsSection_Click(object sender, RoutedEventArgs e)
    {
        // The section name comes from the clicked element's Tag, and "Receipt" is used when there
        // is none. A Tag matching no section hides every panel and leaves no menu button active.
        var section = (sender as FrameworkElement)?.Tag?.ToString() ?? "Receipt";
        SettingsRestaurantSection.Visibility = section == "Restaurant" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPrintersSection.Visibility = section == "Printers" ? Visibility.Visible : Visibility.Collapsed;
        SettingsReceiptSection.Visibility = section == "Receipt" ? Visibility.Visible : Visibility.Collapsed;
        SettingsTvSection.Visibility = section == "Tv" ? Visibility.Visible : Visibility.Collapsed;
        SettingsNetworkSection.Visibility = section == "Network" ? Visibility.Visible : Visibility.Collapsed;
        SettingsUpdateSection.Visibility = section == "Update" ? Visibility.Visible : Visibility.Collapsed;
        SettingsTelegramSection.Visibility = section == "Telegram" ? Visibility.Visible : Visibility.Collapsed;
        SettingsTaxSection.Visibility = section == "Tax" ? Visibility.Visible : Visibility.Collapsed;
        SettingsQrSection.Visibility = section == "Qr" ? Visibility.Visible : Visibility.Collapsed;
        SettingsWaiterSection.Visibility = section == "Waiter" ? Visibility.Visible : Visibility.Collapsed;
        // These three panels are refilled from stored state each time they are opened, so unsaved
        // edits in them are replaced.
        if (section == "Waiter") LoadWaiterAppSettings();
        if (section == "Telegram") RefreshTelegramSettings();
        if (section == "Qr") LoadQrMenuSettings();
        // FindResource throws if either style key is missing from the resource lookup.
        var normal = (Style)FindResource("SettingsMenuBtn");
        var active = (Style)FindResource("SettingsMenuBtnActive");
        SettingsMenuRestaurant.Style = section == "Restaurant" ? active : normal;
        SettingsMenuPrinters.Style = section == "Printers" ? active : normal;
        SettingsMenuReceipt.Style = section == "Receipt" ? active : normal;
        SettingsMenuTv.Style = section == "Tv" ? active : normal;
        SettingsMenuNetwork.Style = section == "Network" ? active : normal;
        SettingsMenuUpdate.Style = section == "Update" ? active : normal;
        SettingsMenuTelegram.Style = section == "Telegram" ? active : normal;
        SettingsMenuTax.Style = section == "Tax" ? active : normal;
        SettingsMenuQr.Style = section == "Qr" ? active : normal;
        SettingsMenuWaiter.Style = section == "Waiter" ? active : normal;
    }

    /// <summary>Telegram sozlamalari formasini saqlangan node holatidan to'ldiradi.</summary>
    private void RefreshTelegramSettings()
    {
        // The bot token itself is never loaded back into the form. The password box is cleared,
        // and the hint only tells whether a protected token is stored, so leaving the box empty
        // keeps the stored one.
        var n = store.Node;
        TelegramEnabledInput.IsChecked = n.TelegramEnabled;
        TelegramChatInput.Text = n.TelegramChatId;
        TelegramTokenInput.Password = "";
        TelegramTokenHint.Text = string.IsNullOrEmpty(n.TelegramBotTokenProtected)
            ? "Token kiritilmagan."
            : "Token saqlangan (shifrlangan). O'zgartirish uchun yangisini kiriting, aks holda bo'sh qoldiring.";
        TelegramStatusText.Text = store.TelegramStatus;
        var server = store.IsServer;
        // Bot, chat and enable inputs are editable only on a server node; clients see them
        // read-only.
        TelegramTokenInput.IsEnabled = TelegramChatInput.IsEnabled = TelegramEnabledInput.IsEnabled = server;

        // The report chat is rebuilt from its saved id, with the title falling back to the id when
        // blank. Without a saved id it is null.
        var report = string.IsNullOrWhiteSpace(n.TelegramReportChatId)
            ? null
            : new TelegramBotApi.Chat(n.TelegramReportChatId,
                string.IsNullOrWhiteSpace(n.TelegramReportChatTitle) ? n.TelegramReportChatId : n.TelegramReportChatTitle);
        // The list holds just the saved chat, or nothing, so that setting SelectedItem to that
        // same instance can select it.
        TelegramReportChatInput.ItemsSource = report is null ? new List<TelegramBotApi.Chat>() : new List<TelegramBotApi.Chat> { report };
        TelegramReportChatInput.SelectedItem = report;
        TelegramReportZInput.IsChecked = n.TelegramReportZ;
        TelegramReportDailyInput.IsChecked = n.TelegramReportDaily;
        TelegramReportTimeInput.Text = n.TelegramReportDailyTime;
        TelegramReportAlertsInput.IsChecked = n.TelegramReportAlerts;
        TelegramBackupInput.IsChecked = n.TelegramBackup;
        TelegramReportStatusText.Text = store.TelegramReportStatus;
        // Order-bot settings are refreshed here too. Then the report and backup controls get the
        // same server-only enabling as the bot inputs.
        RefreshOrderBotSettings();
        foreach (Control c in new Control[] { TelegramReportChatInput, TelegramReportZInput, TelegramReportDailyInput,
                 TelegramReportTimeInput, TelegramReportAlertsInput, TelegramBackupInput })
            c.IsEnabled = server;
    }
}

using System.Net.Sockets;
using System.Text.Json;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CYLABEX;

public partial class MainWindow
{
    private int SelectedSettingsCategoryId = 0;

    public string SettingsDataPath =>
        KassaAppPaths.DatabasePath;

    /// <summary>
    /// Resets the cashier view to "no order selected" before reloading settings, menu and payment
    /// types. The payment layout is reset only after the menu is loaded.
    /// </summary>
    private void LoadPayment()
    {
        SelectedPayment = null;

        CashOrdersTitle.Text = "KASSA";
        CashOpenOrdersCount.Text = AllOrders.Count.ToString(CultureInfo.InvariantCulture);
        CashOpenOrdersPanel.Children.Clear();
        CashLines.ItemsSource = null;

        CashTableTitle.Text = "STOL TANLANMAGAN";
        CashWaiter.Text = "";
        CashTime.Text = "";

        LoadPosSettings();
        LoadNotes();
        LoadCategories();
        LoadMenu();

        ResetPaymentLayout();

        LoadPaymentTypes();
        LoadPaymentCalculator();
        UpdatePaid();
    }


    private void SaveSettings_Click(
        object sender,
        RoutedEventArgs e)
    {
        using var conn = Db.GetConnection();

        conn.Open();

        // The values are stored as raw text with no validation. Numeric fields such as
        // ServicePercent or ApiPort are saved exactly as typed.
        var values = new Dictionary<string, string>
        {
            ["RestaurantName"] = RestaurantNameInput.Text.Trim(),
            ["ServicePercent"] = ServicePercentInput.Text.Trim(),
            ["DeliveryFee"] = DeliveryFeeInput.Text.Trim(),
            ["DeliveryWarnMinutes"] = DeliveryWarnInput.Text.Trim(),
            ["DeliveryLateMinutes"] = DeliveryLateInput.Text.Trim(),
            ["WaiterPercent"] = WaiterCommissionInput.Text.Trim(),
            ["WaiterBonusPercent"] = BonusPercentInput.Text.Trim(),
            ["NodeMode"] = NodeModeInput.Text.Trim(),
            ["ServerHost"] = ServerHostInput.Text.Trim(),
            ["ApiPort"] = ApiPortInput.Text.Trim(),
            ["AutoDiscoverServer"] =
                AutoDiscoverInput.IsChecked == true ? "true" : "false",
            ["QuickNotes"] = QuickNotesInput.Text.Trim(),
            ["Language"] = LanguageInput.Text.Trim(),
            ["Theme"] = ThemeInput.Text.Trim(),
            ["LogoPath"] = LogoPathInput.Text.Trim(),
            ["CashierPrinterAlias"] = CashierPrinterInput.Text,
            ["KitchenPrinterAlias"] = KitchenPrinterInput.Text,
            ["BarPrinterAlias"] = BarPrinterInput.Text,
            ["AutoPrintKitchen"] =
                AutoPrintKitchenInput.IsChecked == true ? "true" : "false",
            ["AutoPrintReceipt"] =
                AutoPrintReceiptInput.IsChecked == true ? "true" : "false",
            ["AutoPrintCancel"] =
                AutoPrintCancelInput.IsChecked == true ? "true" : "false",
            ["RequireShiftBeforeSales"] =
                RequireShiftInput.IsChecked == true ? "true" : "false",
            ["ReceiptCopies"] = ReceiptCopiesInput.Text.Trim(),
            ["ReceiptPaperWidth"] = ReceiptPaperWidthInput.Text,
            ["ReceiptFontFamily"] = ReceiptFontFamilyInput.Text,
            ["ReceiptFontSize"] = ReceiptFontSizeInput.Text,
            ["ReceiptFontWeight"] = ReceiptFontWeightInput.Text,
            ["ReceiptTextAlign"] = ReceiptTextAlignInput.Text,
            ["ReceiptLineSpacing"] = ReceiptLineSpacingInput.Text,
            ["ReceiptBackground"] = ReceiptBackgroundInput.Text,
            ["ReceiptLogoSize"] = ReceiptLogoSizeInput.Text,
            ["ReceiptHeaderText"] = ReceiptHeaderInput.Text,
            ["ReceiptPhone"] = ReceiptPhoneInput.Text,
            ["ReceiptAddress"] = ReceiptAddressInput.Text,
            ["ReceiptFooterText"] = ReceiptFooterInput.Text,
            ["ReceiptTableHeader"] = ReceiptTableHeaderInput.Text,

            ["ReceiptTableFooter"] = ReceiptTableFooterInput.Text,

            ["ReceiptTakeawayHeader"] = ReceiptTakeawayHeaderInput.Text,

            ["ReceiptTakeawayFooter"] = ReceiptTakeawayFooterInput.Text,

            ["ReceiptDeliveryHeader"] = ReceiptDeliveryHeaderInput.Text,

            ["ReceiptDeliveryFooter"] = ReceiptDeliveryFooterInput.Text,
            ["ReceiptShowLogo"] = "true",
            ["ReceiptShowRestaurantName"] =
                ReceiptShowRestaurantInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowOrderNo"] =
                ReceiptShowNoInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowDateTime"] =
                ReceiptShowDateInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowReference"] =
                ReceiptShowReferenceInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowWaiter"] =
                ReceiptShowWaiterInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowCashier"] =
                ReceiptShowCashierInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowPaymentType"] =
                ReceiptShowPaymentInput.IsChecked == true ? "true" : "false",
            ["ReceiptShowService"] =
                ReceiptShowServiceInput.IsChecked == true ? "true" : "false",
            ["KitchenPaperWidth"] = KitchenPaperWidthInput.Text,
            ["KitchenFontFamily"] = KitchenFontFamilyInput.Text,
            ["KitchenFontSize"] = KitchenFontSizeInput.Text,
            ["KitchenFontWeight"] = KitchenFontWeightInput.Text,
            ["KitchenLineSpacing"] = KitchenLineSpacingInput.Text,
            ["AutoPrintOnPayment"] =
                AutoPrintPaymentInput.IsChecked == true ? "true" : "false",
            ["TvPreparingTitle"] = TvPreparingTitleInput.Text.Trim(),
            ["TvReadyTitle"] = TvReadyTitleInput.Text.Trim(),
            ["TvMaxPreparing"] = TvMaxPreparingInput.Text.Trim(),
            ["TvMaxReady"] = TvMaxReadyInput.Text.Trim(),
            ["TvHideMinutes"] = TvHideMinutesInput.Text.Trim(),
            ["TvPreparingColor"] = TvPreparingColorInput.Text.Trim(),
            ["TvReadyColor"] = TvReadyColorInput.Text.Trim(),
            ["TvSoundEnabled"] =
                TvSoundEnabledInput.IsChecked == true ? "true" : "false",
            ["TaxEnabled"] =
                TaxEnabledInput.IsChecked == true ? "true" : "false",

            ["TaxCompanyName"] = TaxCompanyInput.Text.Trim(),
            ["TaxTin"] = TaxTinInput.Text.Trim(),
            ["TaxFiscalModuleUrl"] = TaxFiscalModuleInput.Text.Trim(),

            ["TaxVatPayer"] =
                TaxVatPayerInput.IsChecked == true ? "true" : "false",
            ["QrMenuEnabled"] =
                QrMenuEnabledInput.IsChecked == true ? "true" : "false",

            ["QrMenuBaseUrl"] = QrMenuUrlInput.Text.Trim(),

            ["TelegramEnabled"] =
                TelegramEnabledInput.IsChecked == true ? "true" : "false",

            ["OrderBotEnabled"] =
                OrderBotEnabledInput.IsChecked == true ? "true" : "false",

            ["TelegramChatId"] =
                TelegramChatInput.Text.Trim(),

            ["TelegramReportZEnabled"] =
                TelegramReportZInput.IsChecked == true ? "true" : "false",

            ["TelegramReportDailyEnabled"] =
                TelegramReportDailyInput.IsChecked == true ? "true" : "false",

            ["TelegramReportTime"] =
                TelegramReportTimeInput.Text.Trim(),

            ["TelegramBackupEnabled"] =
                TelegramBackupInput.IsChecked == true ? "true" : "false",

            ["TelegramReportAlertsEnabled"] =
                TelegramReportAlertsInput.IsChecked == true ? "true" : "false",
            ["VatRate"] = TaxVatRateInput.Text.Trim(),

            ["DefaultMxik"] = TaxDefaultMxikInput.Text.Trim(),

            ["DefaultPackageCode"] = TaxDefaultPackageInput.Text.Trim(),

        };

        // The settings are persisted before the UI reload. LoadSettings then re-reads the saved
        // JSON, so the inputs show the stored values.
        var json = BuildSettingsJson(
            values
        );

        SaveSettingsJson(
            conn,
            json
        );

        LoadSettings();

        // The view settings come from the JSON just built, not from the database.
        ViewPosSettings = ReadPosSettingsFromJson(json);

        var viewModeChanged =
            !string.Equals(_viewMode, ViewPosSettings.ViewMode, StringComparison.OrdinalIgnoreCase);

        _viewMode = ViewPosSettings.ViewMode;
        _coreScale = ViewPosSettings.CoreScale;

        // Clearing PosLoaded forces InitializeAppAfterLogin to rebuild the POS state after a
        // settings change.
        PosLoaded = false;
        InitializeAppAfterLogin();
        // Non-admin users always get a page reload. Admins get one only when the view mode
        // changed.
        if (viewModeChanged || CurrentUserRole.Equals("admin", StringComparison.OrdinalIgnoreCase) == false)
        {
            ReloadCurrentPageAfterViewChange();
        }
        ApplyViewMode();
        ApplyCurrencySettings();
        LoadNodePage();
        ConfigureTelegram();

        MessageBox.Show(
            "Sozlamalar saqlandi.",
            "Restoran",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        StatusText.Text =
            $"Sozlamalar saqlandi #{RestaurantNameInput.Text}";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenPage("settings");
    }

    private void LoadSettings()
    {
        LoadPrintersIntoInputs();

        var json = LoadSettingsJson();

        // The defaults here must match those in PreviewSettingsData so that an empty store shows
        // the same values the rest of the app assumes.
        RestaurantNameInput.Text =
            SettingCore.String(
                json,
                "RestaurantName",
            "J.K.H Restoran"
            );

        ServicePercentInput.Text =
            SettingCore.Decimal(
                json,
                "ServicePercent",
                10,
                true
            ).ToString(
                CultureInfo.InvariantCulture
            );

        DeliveryFeeInput.Text =
            SettingCore.Decimal(
                json,
                "DeliveryFee",
                15000,
                true
            ).ToString(
                CultureInfo.InvariantCulture
            );

        DeliveryWarnInput.Text =
            DeliveryWarnMinutes.ToString(
                CultureInfo.InvariantCulture
            );

        DeliveryLateInput.Text =
            DeliveryLateMinutes.ToString(
                CultureInfo.InvariantCulture
            );

        WaiterCommissionInput.Text =
            WaiterCommission.ToString(
                "0.##",
                CultureInfo.InvariantCulture
            );

        BonusPercentInput.Text =
            BonusPercent.ToString(
                "0.##",
                CultureInfo.InvariantCulture
            );

        NodeModeInput.Text = TryGetSettingString(json, "NodeMode", "Standalone");

        ServerHostInput.Text = TryGetSettingString(json, "ServerHost", "");

        ApiPortInput.Text = TryGetSettingString(json, "ApiPort", "5160");

        AutoDiscoverInput.IsChecked =
            TryGetSettingBool(json, "AutoDiscoverServer");

        QuickNotesInput.Text = TryGetSettingString(json, "QuickNotes", "");

        LanguageInput.Text =
            TryGetSettingString(json, "Language", "uz");

        // The fallback theme here is "light", while PreviewSettingsData defaults to "dark".
        ThemeInput.Text =
            TryGetSettingString(json, "Theme", "light");

        LogoPathInput.Text =
            TryGetSettingString(json, "LogoPath", "");

        var parsedLogo =
            PrintTemplateService.ParseLogo(
                LogoPathInput.Text
            );

        SettingsLogoPreview.Source =
            ImageSourceFactory.CreateTransparent(
                parsedLogo
            );

        CashierPrinterInput.Text =
            TryGetSettingString(json, "CashierPrinterAlias", "Cashier");

        KitchenPrinterInput.Text =
            TryGetSettingString(json, "KitchenPrinterAlias", "Kitchen");

        BarPrinterInput.Text =
            TryGetSettingString(json, "BarPrinterAlias", "Cashier");

        AutoPrintKitchenInput.IsChecked =
            TryGetSettingBool(
                json,
                "AutoPrintKitchen",
                true
            );

        AutoPrintReceiptInput.IsChecked =
            TryGetSettingBool(
                json,
                "AutoPrintReceipt",
                false
            );

        AutoPrintCancelInput.IsChecked =
            TryGetSettingBool(
                json,
                "AutoPrintCancel",
                true
            );

        RequireShiftInput.IsChecked =
            TryGetSettingBool(
                json,
                "RequireShiftBeforeSales",
                false
            );

        ReceiptCopiesInput.Text =
            TryGetSettingString(
                json,
                "ReceiptCopies",
                "1"
            );

        ReceiptPaperWidthInput.Text =
            TryGetSettingString(
                json,
                "ReceiptPaperWidth",
                "80"
            );

        ReceiptFontFamilyInput.Text =
            TryGetSettingString(
                json,
                "ReceiptFontFamily",
                "Times New Roman"
            );

        ReceiptFontSizeInput.Text =
            TryGetSettingString(
                json,
                "ReceiptFontSize",
                "13"
            );

        ReceiptFontWeightInput.Text =
            TryGetSettingString(
                json,
                "ReceiptFontWeight",
                "normal"
            );

        ReceiptTextAlignInput.Text =
            TryGetSettingString(
                json,
                "ReceiptTextAlign",
                "center"
            );

        ReceiptLineSpacingInput.Text =
            TryGetSettingString(
                json,
                "ReceiptLineSpacing",
                "4"
            );

        // The fallback background here is "transparent", while PreviewSettingsData defaults to
        // "white".
        ReceiptBackgroundInput.Text =
            TryGetSettingString(
                json,
                "ReceiptBackground",
                "transparent"
            );

        ReceiptLogoSizeInput.Text =
            TryGetSettingString(
                json,
                "ReceiptLogoSize",
                "medium"
            );

        ReceiptHeaderInput.Text =
            TryGetSettingString(
                json,
                "ReceiptHeaderText",
                "J.K.H Restoran"
            );

        ReceiptPhoneInput.Text =
            TryGetSettingString(
                json,
                "ReceiptPhone",
                ""
            );

        ReceiptAddressInput.Text =
            TryGetSettingString(
                json,
                "ReceiptAddress",
                ""
            );

        // This fallback footer differs from the default in PreviewSettingsData.
        ReceiptFooterInput.Text =
            TryGetSettingString(
                json,
                "ReceiptFooterText",
                "Обслуживании уважаемых гостей!"
            );

        ReceiptTableHeaderInput.Text =
            TryGetSettingString(
                json,
                "ReceiptTableHeader",
                ""
            );

        ReceiptTableFooterInput.Text =
            TryGetSettingString(
                json,
                "ReceiptTableFooter",
                ""
            );

        ReceiptTakeawayHeaderInput.Text =
            TryGetSettingString(
                json,
                "ReceiptTakeawayHeader",
                ""
            );

        ReceiptTakeawayFooterInput.Text =
            TryGetSettingString(
                json,
                "ReceiptTakeawayFooter",
                ""
            );

        ReceiptDeliveryHeaderInput.Text =
            TryGetSettingString(
                json,
                "ReceiptDeliveryHeader",
                ""
            );

        ReceiptDeliveryFooterInput.Text =
            TryGetSettingString(
                json,
                "ReceiptDeliveryFooter",
                ""
            );

        ReceiptShowRestaurantInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowRestaurantName",
                true
            );

        ReceiptShowNoInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowOrderNo",
                true
            );

        ReceiptShowDateInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowDateTime",
                true
            );

        ReceiptShowReferenceInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowReference",
                true
            );

        ReceiptShowWaiterInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowWaiter",
                true
            );

        ReceiptShowCashierInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowCashier",
                true
            );

        ReceiptShowPaymentInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowPaymentType",
                true
            );

        ReceiptShowServiceInput.IsChecked =
            TryGetSettingBool(
                json,
                "ReceiptShowService",
                true
            );

        KitchenPaperWidthInput.Text =
            TryGetSettingString(
                json,
                "KitchenPaperWidth",
                "58"
            );

        KitchenFontFamilyInput.Text =
            TryGetSettingString(
                json,
                "KitchenFontFamily",
                "Times New Roman"
            );

        KitchenFontSizeInput.Text =
            TryGetSettingString(
                json,
                "KitchenFontSize",
                "18"
            );

        KitchenFontWeightInput.Text =
            TryGetSettingString(
                json,
                "KitchenFontWeight",
                "bold"
            );

        KitchenLineSpacingInput.Text =
            TryGetSettingString(
                json,
                "KitchenLineSpacing",
                "6"
            );

        AutoPrintPaymentInput.IsChecked =
            TryGetSettingBool(
                json,
                "AutoPrintOnPayment",
                false
            );

        TvPreparingTitleInput.Text =
            TryGetSettingString(
                json,
                "TvPreparingTitle",
                "TAYYORLANMOQDA"
            );

        TvReadyTitleInput.Text =
            TryGetSettingString(
                json,
                "TvReadyTitle",
                "TAYYOR"
            );

        TvMaxPreparingInput.Text =
            TryGetSettingString(
                json,
                "TvMaxPreparing",
                "12"
            );

        TvMaxReadyInput.Text =
            TryGetSettingString(
                json,
                "TvMaxReady",
                "12"
            );

        TvHideMinutesInput.Text =
            TryGetSettingString(
                json,
                "TvHideMinutes",
                "5"
            );

        TvPreparingColorInput.Text =
            TryGetSettingString(
                json,
                "TvPreparingColor",
                "#EF4444"
            );

        TvReadyColorInput.Text =
            TryGetSettingString(
                json,
                "TvReadyColor",
                "#22C55E"
            );

        TvSoundEnabledInput.IsChecked =
            TryGetSettingBool(
                json,
                "TvSoundEnabled",
                true
            );

        TaxEnabledInput.IsChecked =
            TryGetSettingBool(
                json,
                "TaxEnabled"
            );

        TaxVatPayerInput.IsChecked =
            TryGetSettingBool(
                json,
                "TaxVatPayer"
            );

        // The VAT rate is stored under "VatRate", not "TaxVatRate", and saving uses the same key.
        TaxVatRateInput.Text =
            TryGetSettingString(
                json,
                "VatRate",
                "12"
            );

        TaxCompanyInput.Text =
            TryGetSettingString(
                json,
                "TaxCompanyName",
                ""
            );

        TaxTinInput.Text =
            TryGetSettingString(
                json,
                "TaxTin",
                ""
            );

        TaxFiscalModuleInput.Text =
            TryGetSettingString(
                json,
                "TaxFiscalModuleUrl",
                "http://localhost:8100/api/check"
            );

        TaxDefaultMxikInput.Text =
            TryGetSettingString(
                json,
                "DefaultMxik",
                ""
            );

        TaxDefaultPackageInput.Text =
            TryGetSettingString(
                json,
                "DefaultPackageCode",
                ""
            );

        QrMenuEnabledInput.IsChecked =
            TryGetSettingBool(
                json,
                "QrMenuEnabled"
            );

        QrMenuUrlInput.Text =
            TryGetSettingString(
                json,
                "QrMenuBaseUrl",
                ""
            );

        TelegramEnabledInput.IsChecked =
            TryGetSettingBool(
                json,
                "TelegramEnabled"
            );

        OrderBotEnabledInput.IsChecked =
            TryGetSettingBool(
                json,
                "OrderBotEnabled"
            );

        TelegramChatInput.Text =
            TryGetSettingString(
                json,
                "TelegramChatId",
                ""
            );

        TelegramReportZInput.IsChecked =
            TryGetSettingBool(
                json,
                "TelegramReportZEnabled",
                true
            );

        TelegramReportDailyInput.IsChecked =
            TryGetSettingBool(
                json,
                "TelegramReportDailyEnabled",
                true
            );

        TelegramReportTimeInput.Text =
            TryGetSettingString(
                json,
                "TelegramReportTime",
                "23:50"
            );

        TelegramBackupInput.IsChecked =
            TryGetSettingBool(
                json,
                "TelegramBackupEnabled",
                true
            );

        TelegramReportAlertsInput.IsChecked =
            TryGetSettingBool(
                json,
                "TelegramReportAlertsEnabled",
                true
            );

        LoadOrderBotTokenMask();

        // Only the exact lowercase value "full" enables the full stock system.
        StockSystemEnabledInput.IsChecked =
            TryGetSettingString(
                json,
                "StockSystem",
                "simple"
            ) == "full";
    }

    /// <summary>
    /// The status text comes from the checkboxes, not from the saved JSON. The QR image reuses the
    /// QR menu builder.
    /// </summary>
    private void UpdateWaiterAppLink(string json)
    {
        var enabled = WaiterAppEnabledInput.IsChecked == true;
        var canBill = WaiterCanBillInput.IsChecked == true;
        WaiterAppStatusText.Text = enabled
            ? (canBill ? "Hisobot yuborish ishlaydi" : "Ofitsiantlar faqat buyurtma oladi")
            : "O'chirilgan";
        WaiterAppUrlText.Text = "Telefon havolasi yo'q | QR endi QR Menyu bilan bir xil";
        WaiterAppQrImage.Source = QrMenuStrictService.BuildQrImage(
            json,
            KassaAppPaths.SqlitePath,
            OpenSqlite);
    }

    private void WaiterAppSave_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // This starts from the current inputs of every section, so saving the waiter section
            // also stores unsaved edits made elsewhere.
            var values = ReadSettingInputsForApply();
            values["WaiterAppEnabled"] = WaiterAppEnabledInput.IsChecked == true ? "true" : "false";
            values["WaiterAppCanBill"] = WaiterCanBillInput.IsChecked == true ? "true" : "false";

            using var conn = OpenSqlite();
            conn.Open();
            var json = BuildSettingsJson(values);
            SaveSettingsJson(conn, json);
            LoadSettings();
            UpdateWaiterAppLink(json);
            // The backend sync is fire-and-forget. Its failures never reach this catch.
            _ = SyncSettingsToBackendAsync();
            StatusText.Text = "Waiter App moduli yangilandi";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }
}

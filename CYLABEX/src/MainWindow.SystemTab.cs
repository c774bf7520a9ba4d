/*
 * Implements the «Tizim» settings tab of the main window: it checks and saves restaurant, receipt,
 * kitchen, TV, tax, language, theme and node settings, tests the server connection, copies the API
 * key, runs diagnostics, and takes or restores database backups. Restaurant settings live in
 * store.Data.Settings and are written by store.Save, while node settings (mode, host, port,
 * language, theme, update URL) live in store.Node and are written by NodeSettingsService.Save. The
 * manual update check and AutoCheckUpdateAsync follow the same path: they fetch a manifest,
 * compare it with the running assembly version, start preparing the files and ask the user. On
 * "Yes" they hand over to ApplyUpdateAsync, which checks again, backs up, verifies the files,
 * saves, launches the updater and shuts the application down.
 */
using CYLABEX.Services;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;

namespace CYLABEX;

/// <summary>Sozlamalar → «Tizim» yordamchi amallari: backup, update, diagnostika.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Every input is checked before any setting is assigned, and the handler returns at the first
    /// failure, so a rejected input leaves both store.Data.Settings and store.Node unchanged.
    /// </summary>
    private void SaveSettings_Click(object s, RoutedEventArgs e)
    {
        var data = store.Data.Settings;
        // A null result means the tax inputs were rejected, and the handler stops before any field
        // is written.
        var taxRead = ReadTaxInputs();
        if (taxRead is null) return;
        var tax = taxRead.Value;
        // Both percentages must lie between 0 and 50 inclusive. Short-circuiting means bonusPercent
        // is only parsed after waiterCommission has passed.
        if (!NumberParser.TryParseDecimal(WaiterCommissionInput.Text, out var waiterCommission) || waiterCommission < 0 || waiterCommission > 50 ||
            !NumberParser.TryParseDecimal(BonusPercentInput.Text, out var bonusPercent) || bonusPercent < 0 || bonusPercent > 50)
        { Msg.Show("Ofitsiant foizi va bonus foizi 0 dan 50 gacha bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var rName = RestaurantNameInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(rName)) { Msg.Show("Restoran nomini kiriting.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The service percent may go up to 100, while waiter commission and bonus are capped at
        // 50.
        if (!NumberParser.TryParseDecimal(ServicePercentInput.Text, out var svc) || svc < 0 || svc > 100)
        { Msg.Show("Xizmat foizi 0 dan 100 gacha bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The fee is parsed as money and limited to 0 to 1,000,000; it is rounded with
        // OrderMath.RoundSom only when it is stored.
        if (!NumberParser.TryParseMoney(DeliveryFeeInput.Text, out var delivFee) || delivFee < 0 || delivFee > 1000000)
        { Msg.Show("Yetkazish narxi 0 dan 1 000 000 so'mgacha bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Both values must parse, with 1 ≤ warn ≤ late ≤ 600, so the warn value is also at most
        // 600; for example warn 30 with late 20 is rejected, and warn 30 with late 30 is accepted.
        if (!int.TryParse(DeliveryWarnInput.Text, out var dWarn) || !int.TryParse(DeliveryLateInput.Text, out var dLate) ||
            dWarn < 1 || dLate < dWarn || dLate > 600)
        { Msg.Show("Dastavka vaqti: ogohlantirish 1 daqiqadan katta, \"kechikdi\" esa undan katta yoki teng bo'lishi kerak (600 gacha).", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!int.TryParse(ReceiptCopiesInput.Text, out var recCopies) || recCopies < 1 || recCopies > 5)
        { Msg.Show("Chek nusxasi 1 dan 5 gacha bo'lishi kerak.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The port is checked here, together with the other inputs, even though it is stored on
        // store.Node further down.
        if (!int.TryParse(ApiPortInput.Text, out var apiPort) || apiPort is < 1 or > 65535)
        { Msg.Show("API port noto'g'ri.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        data.RestaurantName = rName;
        data.ServicePercent = svc;
        data.DefaultDeliveryFee = OrderMath.RoundSom(delivFee);
        data.DeliveryWarnMinutes = dWarn;
        data.DeliveryLateMinutes = dLate;
        data.LogoPath = LogoPathInput.Text.Trim();
        data.CashierPrinter = CashierPrinterInput.Text.Trim();
        data.KitchenPrinter = KitchenPrinterInput.Text.Trim();
        data.BarPrinter = BarPrinterInput.Text.Trim();
        data.AutoPrintKitchen = AutoPrintKitchenInput.IsChecked == true;
        data.AutoPrintReceipt = AutoPrintReceiptInput.IsChecked == true;
        data.ReceiptCopies = recCopies;
        // Index 1 selects 58mm; any other index, including -1 when nothing is selected, stores
        // 80mm.
        data.ReceiptPaperWidth = ReceiptPaperWidthInput.SelectedIndex == 1 ? "58mm" : "80mm";
        data.ReceiptHeaderText = ReceiptHeaderInput.Text.Trim();
        data.ReceiptFooterText = ReceiptFooterInput.Text.Trim();
        data.ReceiptTableHeader = ReceiptTableHeaderInput.Text.Trim();
        data.ReceiptTableFooter = ReceiptTableFooterInput.Text.Trim();
        data.ReceiptTakeawayHeader = ReceiptTakeawayHeaderInput.Text.Trim();
        data.ReceiptTakeawayFooter = ReceiptTakeawayFooterInput.Text.Trim();
        data.ReceiptDeliveryHeader = ReceiptDeliveryHeaderInput.Text.Trim();
        data.ReceiptDeliveryFooter = ReceiptDeliveryFooterInput.Text.Trim();
        data.ReceiptPhone = ReceiptPhoneInput.Text.Trim();
        data.CourierBridgeEnabled = CourierBridgeEnabledInput.IsChecked == true;
        data.CourierBridgeUrl = CourierBridgeUrlInput.Text.Trim();
        data.TaxEnabled = tax.enabled;
        data.TaxCompanyName = tax.company;
        data.TaxPayerTin = tax.stir;
        data.TaxFiscalModule = tax.module;
        data.TaxVatPayer = tax.vatPayer;
        data.TaxVatRate = tax.vatRate;
        data.TaxDefaultMxik = tax.mxik;
        data.TaxDefaultPackageCode = tax.package;
        data.WaiterCommissionPercent = waiterCommission;
        data.BonusPercent = bonusPercent;
        data.QuickNotes = QuickNotesInput.Text.Trim();
        data.ReceiptAddress = ReceiptAddressInput.Text.Trim();
        data.ReceiptShowRestaurantName = ReceiptShowRestaurantInput.IsChecked == true;
        data.ReceiptShowReceiptNo = ReceiptShowNoInput.IsChecked == true;
        data.ReceiptShowDateTime = ReceiptShowDateInput.IsChecked == true;
        data.ReceiptShowReference = ReceiptShowReferenceInput.IsChecked == true;
        data.ReceiptShowWaiter = ReceiptShowWaiterInput.IsChecked == true;
        data.ReceiptShowCashier = ReceiptShowCashierInput.IsChecked == true;
        data.ReceiptShowPaymentType = ReceiptShowPaymentInput.IsChecked == true;
        data.ReceiptShowService = ReceiptShowServiceInput.IsChecked == true;
        // Falls back to "Consolas" when nothing is selected or the selected item is not a
        // ComboBoxItem.
        data.ReceiptFontFamily = (ReceiptFontFamilyInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Consolas";
        // The size is read from the selected item's text; if that text is missing or does not
        // parse, 10 is stored.
        data.ReceiptFontSize = NumberParser.TryParseDouble(
            (ReceiptFontSizeInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString(), out var rfs)
            ? rfs : 10;
        data.ReceiptBold = ReceiptFontWeightInput.SelectedIndex == 1;

        // The kitchen style is built once from its own inputs and then copied field by field.
        var kStyle = KitchenStyleFromInputs();
        data.KitchenPaperWidth = kStyle.PaperWidth;
        data.KitchenFontFamily = kStyle.FontFamily;
        data.KitchenFontSize = kStyle.FontSize;
        data.KitchenBold = kStyle.Bold;
        data.KitchenLineSpacing = kStyle.LineSpacing;

        data.ReceiptTextAlignment = ReceiptTextAlignInput.SelectedIndex == 1 ? "Center" : "Left";
        // Index 0 gives Compact and index 2 gives Wide; every other index, including no selection,
        // gives Normal. The logo size below follows the same pattern with Small, Large and Medium.
        data.ReceiptLineSpacing = ReceiptLineSpacingInput.SelectedIndex == 0 ? "Compact"
            : ReceiptLineSpacingInput.SelectedIndex == 2 ? "Wide" : "Normal";
        data.ReceiptBackground = ReceiptBackgroundInput.SelectedIndex == 1 ? "LightGray" : "White";
        data.ReceiptLogoSize = ReceiptLogoSizeInput.SelectedIndex == 0 ? "Small"
            : ReceiptLogoSizeInput.SelectedIndex == 2 ? "Large" : "Medium";
        data.AutoPrintCancelTicket = AutoPrintCancelInput.IsChecked == true;
        data.RequireOpenShift = RequireShiftInput.IsChecked == true;
        data.AutoCheckUpdates = AutoUpdateInput.IsChecked == true;
        // A blank title is replaced by the built-in default text instead of being stored empty.
        data.TvPreparingTitle = string.IsNullOrWhiteSpace(TvPreparingTitleInput.Text) ? "Tayyorlanmoqda" : TvPreparingTitleInput.Text.Trim();
        data.TvReadyTitle = string.IsNullOrWhiteSpace(TvReadyTitleInput.Text) ? "Tayyor" : TvReadyTitleInput.Text.Trim();
        // Text that does not parse stores 12; numbers out of range are clamped, so 80 becomes 50
        // and 0 becomes 1.
        data.TvMaxPreparing = int.TryParse(TvMaxPreparingInput.Text, out var tvP) ? Math.Clamp(tvP, 1, 50) : 12;
        data.TvMaxReady = int.TryParse(TvMaxReadyInput.Text, out var tvR) ? Math.Clamp(tvR, 1, 50) : 12;
        // The hide delay is clamped to 1–120 minutes, and text that does not parse stores 5.
        data.TvReadyHideMinutes = int.TryParse(TvHideMinutesInput.Text, out var tvH) ? Math.Clamp(tvH, 1, 120) : 5;
        data.TvPreparingColor = TvPreparingColorInput.Text.Trim();
        data.TvReadyColor = TvReadyColorInput.Text.Trim();
        data.TvSoundEnabled = TvSoundEnabledInput.IsChecked == true;
        // The language code comes from the item's Tag, not its visible text, and falls back to
        // "uz-Latn".
        store.Node.Language = (LanguageInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
                              ?? "uz-Latn";
        // Mavzu — keyingi ishga tushirishdagi ko'rinish; joriy dastur boshqa mavzuga o'tmaydi.
        var newTheme = ThemeService.Normalize((ThemeInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString());
        // Both sides are normalized, so the notice is shown only when the normalized theme
        // actually differs from the stored one.
        bool themeChanged = newTheme != ThemeService.Normalize(store.Node.Theme);
        store.Node.Theme = newTheme;
        if (themeChanged)
            Msg.Show("Mavzu saqlandi. U dastur qayta ochilganda qo'llanadi.",
                "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        // The node values are captured before they are overwritten, so the final message can tell
        // whether a restart is needed.
        string originalMode = store.Node.Mode;
        string originalHost = store.Node.ServerHost;
        var originalPort = store.Node.ApiPort;
        store.Node.Mode = NodeModeInput.SelectedIndex == 1 ? "Client" : "Server";
        // A blank host is stored as 127.0.0.1.
        store.Node.ServerHost = string.IsNullOrWhiteSpace(ServerHostInput.Text) ? "127.0.0.1" : ServerHostInput.Text.Trim();
        store.Node.ApiPort = apiPort;
        store.Node.AutoDiscover = AutoDiscoverInput.IsChecked == true;
        // Trailing slashes are removed, so "abc/" is stored as "abc".
        store.Node.UpdateBaseUrl = UpdateUrlInput.Text.Trim().TrimEnd('/');
        // Node settings are written here on their own, before store.Save runs for the restaurant
        // data.
        NodeSettingsService.Save(store.Node);
        // The audit entry is written before store.Save and records the name and the service
        // percent with no decimals.
        Audit("SETTINGS_SAVE", "SETTINGS", $"Restoran: {data.RestaurantName}; Xizmat: {data.ServicePercent:N0}%");
        // A failed save has shown its own message, so no success is shown after it.
        if (!store.Save()) return;
        // The header, logo preview and language are refreshed only after store.Save succeeds.
        BrandText.Text = data.RestaurantName;
        LoadSettingsLogoPreview();
        LocalizationService.SetLanguage(store.Node.Language);
        ApplyLanguage(); // darhol — qayta ishga tushirmay ham ko'rinsin
        // A restart is requested only when the mode, the host (compared without case) or the port
        // changed; a language change takes effect at once through ApplyLanguage.
        Msg.Show(!string.Equals(originalMode, store.Node.Mode, StringComparison.OrdinalIgnoreCase)
                 || !string.Equals(originalHost, store.Node.ServerHost, StringComparison.OrdinalIgnoreCase)
                 || originalPort != store.Node.ApiPort
            ? "Sozlamalar saqlandi. Server/Client yoki tarmoq sozlamasi o'zgargani uchun CYLABEX'ni qayta ishga tushiring."
            : "Sozlamalar saqlandi.",
            "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloading the inputs shows the values that were actually stored, for example a TV limit
        // of 80 now appears as 50.
        LoadSettings();
    }

    /// <summary>
    /// Only the text box and the preview change here; the logo path is stored when
    /// SaveSettings_Click runs.
    /// </summary>
    private void ChooseLogo_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Rasm|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() == true)
        {
            LogoPathInput.Text = dlg.FileName;
            LoadSettingsLogoPreview();
        }
    }

    /// <summary>
    /// Tests the host and port currently typed in the inputs, whether or not they have been saved,
    /// together with the stored API key.
    /// </summary>
    private async void TestServer_Click(object s, RoutedEventArgs e)
    {
        // Here the port only has to parse as a number; the 1–65535 range is checked when the
        // settings are saved.
        if (!int.TryParse(ApiPortInput.Text, out var port))
        {
            Msg.Show("API port noto'g'ri.", "CYLABEX");
            return;
        }

        var host = string.IsNullOrWhiteSpace(ServerHostInput.Text) ? "127.0.0.1" : ServerHostInput.Text.Trim();
        var client = new LocalApiClient($"https://{host}:{port}", store.Node.ApiKey, null, null);
        // A failed ping ends the test before any request that needs the API key is made.
        if (!await client.PingAsync())
        {
            Msg.Show("Serverga ulanib bo'lmadi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The result is discarded; the call only shows whether an authorized request succeeds.
            await client.GetRevisionAsync();
            Msg.Show("Server bilan aloqa va API kalit muvaffaqiyatli tekshirildi.",
                "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ServerApiException apiEx)
        {
            // A ServerApiException means the server answered but rejected the request, which is
            // reported apart from network failures.
            Msg.Show("Server topildi, lekin: " + apiEx.Message, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Msg.Show("Server javob bermadi: " + ex.Message, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyClientApiKey_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw ExternalException when the clipboard cannot be
            // opened; the catch then shows the key in the message so it can be typed by hand.
            System.Windows.Clipboard.SetText(store.Node.ApiKey);
            Msg.Show("API kalit nusxalandi. CLIENT kompyuterda «Server API kaliti» oynasiga qo'ying (Ctrl+V).",
                "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            AppLog.Warn("API kalit nusxalanmadi", ex);
            Msg.Show("Nusxalab bo'lmadi — kalitni qo'lda yozing: " + store.Node.ApiKey, "CYLABEX",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Mahalliy aktiv IPv4 manzillari (Wi‑Fi/Ethernet) — kliyent shuni yozadi.</summary>
    private static List<string> LocalIPv4Addresses()
    {
        try
        {
            // Keeps interfaces that are up and not loopback, takes their IPv4 unicast addresses,
            // drops 169.254.x.x link-local addresses and removes duplicates; if the interfaces
            // cannot be read, the result is an empty list.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Where(ip => !ip.StartsWith("169.254.", StringComparison.Ordinal)) // APIPA — Wi‑Fi'siz/kabelsiz
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException ex)
        {
            AppLog.Warn("IP manzillar aniqlanmadi", ex);
            return new List<string>();
        }
    }

    /// <summary>Manager uchun tez diagnostika — bitta matnda tizim holati.</summary>
    private void SystemDiagnostics_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Any exception from the diagnostics is shown as an error dialog instead of its report
            // text.
            Msg.Show(store.RunDiagnostics(), "CYLABEX — Tizim diagnostikasi",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Msg.Show("Diagnostika xatosi:\n" + ex.Message, "CYLABEX", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BackupNow_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // CreateBackup returns the path of the backup file, which is both audited and shown to
            // the user.
            var file = store.CreateBackup();
            Audit("BACKUP", "SYSTEM", file);
            Msg.Show("Backup yaratildi:\n" + file, "CYLABEX");
        }
        catch (Exception ex)
        {
            Msg.Show("Backup xatosi:\n" + ex.Message, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreBackup_Click(object s, RoutedEventArgs e)
    {
        // Three checks must pass in order before anything is replaced: this node is the server, a
        // file was chosen, and the user confirmed.
        if (!store.IsServer) { Msg.Show("Restore faqat SERVER/Kassa kompyuterida ishlaydi."); return; }
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CYLABEX backup (*.db)|*.db|Barcha fayllar|*.*" };
        if (dlg.ShowDialog() != true) return;
        if (Msg.Show("Joriy baza backup bilan almashtiriladi. Davom etilsinmi?",
                "CYLABEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The current database is backed up first; if that throws, the catch reports it and
            // the restore is not attempted.
            store.CreateBackup();
            store.RestoreBackup(dlg.FileName);
            // The screens are reloaded so they show the restored data.
            RefreshAll();
            Msg.Show("Backup tiklandi.", "CYLABEX");
        }
        catch (Exception ex)
        {
            Msg.Show("Restore xatosi:\n" + ex.Message, "CYLABEX");
        }
    }

    private async void CheckUpdate_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Uses the URL currently typed in the input, while the automatic check uses the stored
            // store.Node.UpdateBaseUrl.
            var manifest = await UpdateService.CheckAsync(UpdateUrlInput.Text.Trim());
            if (manifest is null)
            {
                Msg.Show("Update ma'lumoti topilmadi.");
                return;
            }
            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            if (!UpdateService.IsNewer(current, manifest.Version))
            {
                Msg.Show("Sizda eng yangi versiya: " + current, "CYLABEX");
                return;
            }
            // Avval yangilanishni fonda tayyorlaymiz (bir necha MB) — shu oyna ichida; keyin
            // savol beriladi, shunda "Ha" bosilgan zahoti dastur yopiladi (jim kutish yo'q).
            _ = UpdatePreparer.PrepareAsync(manifest);
            if (Msg.Show($"Yangi versiya {manifest.Version}\n{manifest.Notes}\n\nYangilansinmi?",
                    "CYLABEX", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                await ApplyUpdateAsync(manifest);
        }
        catch (Exception ex)
        {
            Msg.Show("Update tekshirilmadi:\n" + ex.Message, "CYLABEX");
        }
    }

    /// <summary>Fonda update tekshiradi; bo'lsa oldindan tayyorlab, yangilashni so'raydi.</summary>
    private async Task AutoCheckUpdateAsync()
    {
        try
        {
            var manifest = await UpdateService.CheckAsync(store.Node.UpdateBaseUrl);
            if (manifest is null) return;
            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            if (!UpdateService.IsNewer(current, manifest.Version)) return;
            // The flag only chooses the wording of the question; a failed preparation is logged,
            // and the files are fetched when the user agrees.
            bool prepared = false;
            try { await UpdatePreparer.PrepareAsync(manifest); prepared = true; }
            catch (Exception exPrep) { AppLog.Warn("Update fonda tayyorlanmadi — bosilganda yuklanadi", exPrep); }
            if (Msg.Show(prepared
                    ? $"Yangi CYLABEX {manifest.Version} yuklab olindi va o'rnatishga tayyor.\n\n{manifest.Notes}\n\nHozir yangilansinmi? (bir necha soniya, dastur qayta ochiladi)"
                    : $"Yangi CYLABEX {manifest.Version} mavjud.\n\n{manifest.Notes}\n\nYangilansinmi?",
                    "CYLABEX Update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                await ApplyUpdateAsync(manifest);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a background check never opens an error dialog.
            AppLog.Warn("Avtomatik update tekshiruvi bajarilmadi", ex);
        }
    }

    /// <summary>Update qo'llash: versiyani tekshiradi, serverda backup oladi, tayyorlangan
    /// fayllarni tekshirib o'rnatuvchini ishga tushiradi va dasturni yopadi.</summary>
    private async Task ApplyUpdateAsync(UpdateManifest manifest)
    {
        try
        {
            // The fallback here is "0.0.0", unlike "1.0.0" in the two check methods.
            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            // The version is checked again before any backup or file change, so a manifest that is
            // not newer stops here.
            if (!UpdateService.CanInstall(current, manifest))
            {
                Msg.Show($"Update o'rnatilmadi: taklif qilingan versiya ({manifest.Version}) hozirgidan ({current}) yangi emas.",
                    "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A backup is taken only on the server node.
            if (store.IsServer) store.CreateBackup();
            await PrepareWithProgressAsync(manifest); // fon-yuklanganini tekshiradi yoki yuklaydi

            // A null result means verification failed; throwing sends it to the catch below, so
            // the user sees the message and the updater is not launched.
            var verifiedFiles = UpdatePreparer.VerifyPrepared(manifest);
            if (verifiedFiles is null)
                throw new InvalidDataException("Tayyorlangan yangilanish fayllari tekshiruvdan o'tmadi. \"Update tekshirish\" ni qayta bosing.");
            // Environment.ProcessPath is tried first, then the main module's file name; if neither
            // is available, an exception stops the update.
            var exePath = Environment.ProcessPath
                ?? (System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                    ?? throw new InvalidOperationException("EXE yo'li topilmadi."));
            var script = UpdateService.CreateUpdaterScript(verifiedFiles, exePath);
            // If the data cannot be saved, the updater is not started and the application keeps
            // running.
            if (!store.Save()) return;
            UpdateService.LaunchUpdaterAndExit(script);
            // The application shuts down with exit code 0 right after the updater is launched.
            System.Windows.Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            Msg.Show("Update xatosi:\n" + ex.Message, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

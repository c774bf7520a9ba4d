/*
 * Implements the PIN lock screen: digits from on-screen buttons or the keyboard build a PIN, drawn
 * as filled dots, and a PIN of full length is sent to AppStore for login. On load, a server node
 * checks its own license, auto-starting a trial or showing LicenseWindow, while a client node may
 * first ask for an API key and then asks the server for its license state. _licenseOk gates every
 * login attempt, and _loginBusy freezes PIN editing while a client license check or a login is
 * running. A successful login refreshes data and forces a PIN change when the user requires one,
 * then opens MainWindow and closes this window. A timer refreshes the clock and date text.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CYLABEX.Dialogs;
using CYLABEX.Services;

namespace CYLABEX;

public partial class PinWindow
{
    /// <summary>
    /// Outline colour for unfilled dots; filled dots use the "Primary" resource for both fill and
    /// outline.
    /// </summary>
    private static readonly Brush DotEmpty = new SolidColorBrush(Color.FromRgb(203, 213, 225));
    /// <summary>
    /// Digits entered so far; AddDigitAsync stops it from growing past PinHasher.PinLength.
    /// </summary>
    private string _pin = "";
    /// <summary>
    /// A 15-second tick keeps the minute display within about 15 seconds of the real time without
    /// redrawing every second.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Becomes true only when a valid license is confirmed; TryLoginAsync refuses to log in while
    /// it is false.
    /// </summary>
    private bool _licenseOk;
    /// <summary>
    /// Reentrancy guard: while true, digits, backspace, clear and any further login attempt are
    /// ignored.
    /// </summary>
    private bool _loginBusy;

    public PinWindow()
    {
        // The stored language is applied before TranslateWindow, so the first translation already
        // uses it.
        InitializeComponent();
        LocalizationService.SetLanguage(AppStore.Current.Node.Language);
        UpdateLanguageVisuals(AppStore.Current.Node.Language);
        LocalizationService.TranslateWindow(this);
        if (AppStore.Current.IsClient)
            ServerAddressButton.Visibility = Visibility.Visible;
        // On a client, an empty user list is taken as a failed sync with the server, so the last
        // error is shown immediately.
        if (AppStore.Current.IsClient && AppStore.Current.Data.Users.Count == 0)
            ErrorText.Text = LocalizationService.T("Kassa serveriga ulanish yo'q") + ": " + AppStore.Current.LastError;
        Loaded += PinWindow_Loaded;
        // Draws the empty dots and the clock right away instead of waiting for the first tick.
        UpdateDots();
        UpdateClock();
        _clock.Tick += (_, _) => UpdateClock();
        _clock.Start();
        // Stopping the timer on close keeps Tick from updating controls of a closed window.
        Closed += (_, _) => _clock.Stop();
    }

    void UpdateClock()
    {
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm");
        var date = now.ToString("dddd, d MMMM", LocalizationService.DisplayCulture());
        // Upper-cases only the first character, because some cultures give lowercase day names;
        // the length check keeps date[0] from failing on an empty string.
        DateText.Text = date.Length == 0 ? date : char.ToUpper(date[0]) + date[1..];
    }

    async void PinWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (AppStore.Current.IsServer)
        {
            // The server branch checks the license through LicenseService; the client branch
            // further down asks the server instead.
            var state = await LicenseService.GetEffectiveStateAsync(AppStore.Current.Node.LicenseBaseUrl);
            if (!state.Valid && LicenseService.ShouldAutoStartTrial(state))
                state = await TryStartTrialAsync();
            if (state.Valid)
            {
                _licenseOk = true;
            }

            if (!state.Valid)
            {
                // The modal dialog returning true counts as activation, after which the state is
                // reloaded from cache so the trial days below come from the newly stored license.
                var license = new LicenseWindow { Owner = this };
                if (!license.ShowDialog().GetValueOrDefault())
                {
                    ErrorText.Text = LocalizationService.T("CYLABEX litsenziyasi faol emas.");
                }
                else
                {
                    _licenseOk = true;
                }

                if (_licenseOk)
                {
                    state = LicenseService.LoadCached();
                }
            }

            // The "is int left" pattern fails when DaysLeft returns null, so the days-left text
            // appears only for a trial with a known end.
            if (_licenseOk && state.IsTrial && state.DaysLeft(DateTime.Today) is int left)
                ErrorText.Text = LocalizationService.T("Bepul sinov") + ": " + left + " " + LocalizationService.T("kun qoldi");
            // Written after the trial message, so any stored LastError replaces it.
            if (!string.IsNullOrWhiteSpace(AppStore.Current.LastError))
                ErrorText.Text = LocalizationService.T(AppStore.Current.LastError);
            // Returning here keeps a server from entering the client API-key and license path.
            return;
        }

        // If the key prompt is cancelled, no check runs and _licenseOk stays false, so
        // TryLoginAsync will retry the check on the next login attempt.
        if (AppStore.Current.NeedsApiKey && !PromptForApiKey())
            return;
        await CheckClientLicenseAsync();
    }

    /// Birinchi SERVER ishga tushganda 15 kunlik bepul sinovni avtomatik beradi (internet bo'lsa).
    static async Task<LicenseState> TryStartTrialAsync()
    {
        try
        {
            var trial = await LicenseService.StartTrialAsync(AppStore.Current.Node.LicenseBaseUrl,
                                                             AppStore.Current.Data.Settings.RestaurantName);
            // The success box appears only for a valid trial; an invalid result comes back
            // silently and the caller then opens LicenseWindow.
            if (trial.Valid)
                Services.Msg.Show("15 kunlik bepul sinov boshlandi.\nMuddati: " + trial.ExpiresAt?.ToString("dd.MM.yyyy"),
                                      "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
            return trial;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidOperationException
                                      or System.Text.Json.JsonException or NotSupportedException)
        {
            AppLog.Warn("Bepul sinovni avtomatik boshlab bo'lmadi", ex); // litsenziya yo'q holat oqimi davom etadi
            // Falling back to the cached state means a failed trial start still leads into the
            // LicenseWindow path if that cached state is invalid; exception types not listed are
            // not caught here.
            return LicenseService.LoadCached();
        }
    }

    async void ServerAddress_Click(object sender, RoutedEventArgs e)
    {
        var current = AppStore.Current.Node.ServerHost;
        var dlg = new PromptDialog("Server manzili",
            "SERVER kompyuterning IP manzili (SERVER: Sozlamalar > Tarmoq / Server > \"SERVER IP manzili\"):",
            current == "127.0.0.1" ? "" : current) { Owner = this };
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Value))
            return;
        // Malformed input is rejected with a warning before ConfigureClientServer is ever called.
        if (AppStore.NormalizeServerHost(dlg.Value) is null)
        {
            Services.Msg.Show("Server manzili noto'g'ri. Masalan: 192.168.1.10", "CYLABEX",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the license is re-checked against the newly chosen server.
        if (AppStore.Current.ConfigureClientServer(dlg.Value))
        {
            ErrorText.Text = "";
            await CheckClientLicenseAsync();
            return;
        }

        // A failure caused by a missing or rejected key leads to the key prompt, then a license
        // check if a key is accepted.
        if (AppStore.Current.NeedsApiKey)
        {
            if (PromptForApiKey())
                await CheckClientLicenseAsync();
            return;
        }

        ErrorText.Text = LocalizationService.T("Kassa serveriga ulanish yo'q") + ": " + AppStore.Current.LastError;
    }

    /// Ushbu kompyuterda API kalitni so'raydi (bekor qilinmaguncha, to'g'ri kiritilmaguncha).
    bool PromptForApiKey()
    {
        // Repeats only while the key is rejected and still needed; cancel or a blank value, an
        // accepted key, or any other failure ends the loop.
        while (true)
        {
            var dlg = new PromptDialog("Server API kaliti",
                "SERVER kompyuterida: Sozlamalar > Tarmoq / Server > \"CLIENT uchun API kalit\" (NUSXALASH).", "")
            { Owner = this };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Value))
            {
                ErrorText.Text = LocalizationService.T("Server API kaliti kiritilmagan.");
                return false;
            }

            if (AppStore.Current.ConfigureClientApiKey(dlg.Value))
            {
                ErrorText.Text = "";
                return true;
            }

            // NeedsApiKey being cleared means the failure came from something other than the key,
            // so asking again would not help.
            if (!AppStore.Current.NeedsApiKey)
            {
                ErrorText.Text = LocalizationService.T(AppStore.Current.LastError);
                return false;
            }

            Services.Msg.Show("API kalit noto'g'ri. Qayta kiriting.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// CLIENT: SERVER'dagi litsenziya holatini oladi.
    async Task CheckClientLicenseAsync()
    {
        // The flag lets the prompt and retry run after the try block, outside the cancellation
        // source's scope.
        var unauthorized = false;
        try
        {
            // Caps the license request at 4 seconds; a timeout lands in the general catch and
            // shows the connection error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var lic = await AppStore.Current.CreateClient().GetLicenseAsync(cts.Token);
            _licenseOk = lic.Valid;
            // LicenseGate receives plan, client limit and validity even when the license is
            // invalid.
            LicenseGate.Update(lic.Plan, lic.MaxClients, lic.Valid);
            if (!lic.Valid) ErrorText.Text = LocalizationService.T("Kassa SERVER litsenziyasi faol emas. SERVER kompyuterida litsenziyani faollashtiring.");
        }
        catch (ServerApiException ex) when (ex.IsUnauthorized)
        {
            unauthorized = true; // server ishladi, lekin API kalit noto'g'ri / bog'lanmagan
        }
        catch (Exception ex)
        {
            AppLog.Warn("CLIENT: server litsenziyasini tekshirib bo'lmadi", ex);
            ErrorText.Text = LocalizationService.T("Kassa serveriga ulanish yo'q") + ": " + NetworkErrors.Describe(ex, AppStore.Current.Node.ServerUrl);
        }

        // The recursive call repeats the check with the new key; each round needs another accepted
        // key, and cancelling the prompt ends it.
        if (unauthorized && PromptForApiKey())
            await CheckClientLicenseAsync();
    }

    void LanguageMenuButton_Click(object sender, RoutedEventArgs e)
    {
        LanguagePopup.IsOpen = !LanguagePopup.IsOpen;
    }

    private void LanguageOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // A button without a Tag falls back to Uzbek Latin, the same default UpdateLanguageVisuals
        // uses.
        var lang = btn.Tag?.ToString() ?? "uz-Latn";
        ApplyLanguage(lang);
        LanguagePopup.IsOpen = false;
    }

    private void ApplyLanguage(string lang)
    {
        AppStore.Current.Node.Language = lang;
        // Saved before applying, so the choice is kept in node settings for the next start.
        NodeSettingsService.Save(AppStore.Current.Node);
        LocalizationService.SetLanguage(lang);
        LocalizationService.TranslateWindow(this);
        UpdateLanguageVisuals(lang);
        // The date text depends on DisplayCulture, so it is redrawn in the new language.
        UpdateClock();
    }

    private void UpdateLanguageVisuals(string lang)
    {
        lang ??= "uz-Latn";
        // An unknown code shows the Latin label, but none of the three check marks, since none of
        // the comparisons below match.
        CurrentLanguageText.Text = lang switch
        {
            "uz-Cyrl" => "Ўзбекча (Кирилл)",
            "ru-RU" => "Русский",
            _ => "O'zbekcha (Lotin)"
        };
        LangCheckUzLatn.Text = lang == "uz-Latn" ? "✓" : "";
        LangCheckUzCyrl.Text = lang == "uz-Cyrl" ? "✓" : "";
        LangCheckRu.Text = lang == "ru-RU" ? "✓" : "";
    }

    void TelegramCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Shell execution hands the link to the system's default handler; the listed failures show
        // a message instead of escaping the handler.
        try { Process.Start(new ProcessStartInfo("https://t.me/PosSupportDemo") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { ErrorText.Text = LocalizationService.T("Telegram ochilmadi: @PosSupportDemo"); }
    }

    /// <summary>
    /// The digit text comes from the button's Tag; the cast throws if the sender is not a Button.
    /// </summary>
    async void Digit_Click(object s, RoutedEventArgs e) => await AddDigitAsync(((Button)s).Tag?.ToString());

    async Task AddDigitAsync(string? digit)
    {
        // Ignored while busy, for a missing digit, or when the PIN is already full, so extra
        // presses during login are dropped.
        if (_loginBusy || string.IsNullOrEmpty(digit) || _pin.Length >= PinHasher.PinLength) return;
        _pin += digit;
        UpdateDots();
        // Reaching the exact length submits on its own; with a length of 4, the fourth digit
        // starts TryLoginAsync.
        if (_pin.Length == PinHasher.PinLength) await TryLoginAsync();
    }

    void Backspace_Click(object s, RoutedEventArgs e) => RemoveLastDigit();

    void RemoveLastDigit()
    {
        if (_loginBusy || _pin.Length == 0) return;
        _pin = _pin[..^1];
        UpdateDots();
    }

    async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the language popup is open, keys are left to it.
        if (LanguagePopup.IsOpen)
            return;
        // Digit keys are consecutive enum values, so subtraction gives the digit: Key.D7 - Key.D0
        // = 7, producing "7".
        var digit = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => (e.Key - Key.D0).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => (e.Key - Key.NumPad0).ToString(),
            _ => null
        };
        if (digit is not null)
        {
            // Marked handled so the keystroke is not also processed by the focused control.
            e.Handled = true;
            await AddDigitAsync(digit);
            return;
        }

        switch (e.Key)
        {
            case Key.Back:
                e.Handled = true;
                RemoveLastDigit();
                break;
            case Key.Escape:
                e.Handled = true;
                // Reusing Clear_Click also clears ErrorText and honours the busy flag.
                Clear_Click(this, e);
                break;
            case Key.Enter:
                e.Handled = true;
                // Enter submits even a partial PIN; the length check is left to LoginAsync.
                await TryLoginAsync();
                break;
        }
    }

    void Clear_Click(object s, RoutedEventArgs e)
    {
        if (_loginBusy) return;
        _pin = "";
        ErrorText.Text = "";
        UpdateDots();
    }

    async void Login_Click(object s, RoutedEventArgs e) => await TryLoginAsync();

    void UpdateDots()
    {
        var primary = (Brush)FindResource("Primary");
        // Rebuilds every dot on each call; the first _pin.Length dots are filled, so 2 digits of 4
        // fill the first two.
        PinDotsPanel.Children.Clear();
        for (int i = 0; i < PinHasher.PinLength; i++)
        {
            var fill = i < _pin.Length;
            var circle = new Ellipse
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(9, 0, 9, 0),
                Fill = fill ? primary : Brushes.Transparent,
                Stroke = fill ? primary : DotEmpty,
                StrokeThickness = 2
            };
            PinDotsPanel.Children.Add(circle);
        }
    }

    void ResetPin()
    {
        _pin = "";
        UpdateDots();
    }

    async Task TryLoginAsync()
    {
        if (_loginBusy)
            return;
        // A client without a confirmed license re-checks on every attempt, picking up a server
        // that came online after load; the busy flag keeps the keypad frozen during prompts.
        if (!_licenseOk && AppStore.Current.IsClient)
        {
            _loginBusy = true;
            try
            {
                if (AppStore.Current.NeedsApiKey && !PromptForApiKey())
                {
                    ResetPin();
                    return;
                }

                await CheckClientLicenseAsync();
            }
            finally
            {
                // Released here so the login path below can take the flag again.
                _loginBusy = false;
            }
        }

        if (!_licenseOk)
        {
            // For a client, a specific error already written by CheckClientLicenseAsync is kept;
            // only blank text gets the generic message.
            ErrorText.Text = AppStore.Current.IsClient
                ? (string.IsNullOrWhiteSpace(ErrorText.Text) ? LocalizationService.T("Kassa serveriga ulanish yo'q") : ErrorText.Text)
                : LocalizationService.T("CYLABEX litsenziyasi faol emas.");
            ResetPin();
            return;
        }

        _loginBusy = true;
        ErrorText.Text = AppStore.Current.IsClient ? LocalizationService.T("Kassa serveriga ulanish") + "..." : "";
        try
        {
            // One 6-second budget covers both login and refresh; expiry surfaces as
            // OperationCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var result = await AppStore.Current.LoginAsync(_pin, cts.Token);
            if (!result.Success || AppStore.Current.CurrentUser is null)
            {
                // The server's error text is shown only when a retry delay is given; every other
                // failure shows the generic wrong-PIN message.
                ErrorText.Text = LocalizationService.T(result.RetryAfterSeconds > 0 ? result.Error : "PIN noto‘g‘ri");
                ResetPin();
                return;
            }

            // CurrentUser is read after the refresh, so the MustChangePin check uses refreshed
            // data.
            await AppStore.Current.RefreshAsync(cts.Token);
            var user = AppStore.Current.CurrentUser;
            if (user.MustChangePin)
            {
                var changed = await ForcePinChangeAsync(user);
                if (!changed)
                {
                    // Declining the change logs out, so the session opened by LoginAsync does not
                    // stay active.
                    AppStore.Current.Logout();
                    ResetPin();
                    return;
                }
            }

            // The main window is opened before this one closes, so an application window stays
            // open throughout.
            new MainWindow().Show();
            Close();
        }
        catch (OperationCanceledException)
        {
            ErrorText.Text = LocalizationService.T("Kassa serveriga ulanmagan");
            ResetPin();
        }
        catch (ServerApiException ex)
        {
            ErrorText.Text = LocalizationService.T(ex.Message);
            ResetPin();
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged and their message is shown, and the PIN is cleared as
            // in the other failure paths.
            AppLog.Error("Kirish xatosi", ex);
            ErrorText.Text = LocalizationService.T("Kirish xatosi:") + " " + ex.Message;
            ResetPin();
        }
        finally
        {
            // Always released, so the keypad works again after any outcome.
            _loginBusy = false;
        }
    }

    async Task<bool> ForcePinChangeAsync(CYLABEX.Models.PosUser user)
    {
        Services.Msg.Show($"{user.Name}, xavfsizlik uchun yangi 4 xonali PIN o'rnating.", "CYLABEX",
                              MessageBoxButton.OK, MessageBoxImage.Information);
        // Weak PINs, mismatches and server rejections all restart from the first prompt; only
        // cancelling either dialog returns false.
        while (true)
        {
            var dlg = new PromptDialog("Yangi PIN", "4 xonali yangi PIN:", "") { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                ErrorText.Text = LocalizationService.T("PIN almashtirilmaguncha kirib bo'lmaydi.");
                return false;
            }
            var first = dlg.Value;
            // Null means the PIN is acceptable; otherwise the returned text is shown as the
            // warning.
            var strengthError = PinHasher.ValidateStrength(first);
            if (strengthError is not null)
            {
                Services.Msg.Show(strengthError, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            var confirmDialog = new PromptDialog("Yangi PIN", "PINni qayta kiriting:", "") { Owner = this };
            if (confirmDialog.ShowDialog() != true)
            {
                ErrorText.Text = LocalizationService.T("PIN almashtirilmaguncha kirib bo'lmaydi.");
                return false;
            }
            if (confirmDialog.Value != first)
            {
                Services.Msg.Show("PINlar mos kelmadi.", "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            var error = await AppStore.Current.SetPinAsync(user.Id, first, false);
            // A null result means the new PIN was stored; any text is shown and the loop asks
            // again.
            if (error is null) return true;
            Services.Msg.Show(error, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal; a minimized window becomes maximized.
    /// </summary>
    void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void Close_Click(object s, RoutedEventArgs e) => Close();
}

/*
 * Holds the whole app's in-memory AppData as one shared instance and routes every read, save,
 * login and print to one of two backends, chosen once from Node.Mode when the instance is built.
 * In Server mode that backend is a local SQLite repository, and the same instance runs the LAN API
 * server, timers, Telegram bots and bridge services, all sharing that repository. In Client mode
 * it is a LocalApiClient, with an optional fallback that discovers the server on the network.
 * Saves are revision-checked; a failed save reloads the stored data, and if that reload fails,
 * _needsReload blocks further saves. Whenever Data is swapped for a fresh copy, the DataReplaced
 * event fires so views can rebind.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CYLABEX.Models;

namespace CYLABEX.Services;

public sealed class AppStore
{
    /// <summary>
    /// Six hours; the constructor uses this both as the license recheck period and as the repeat
    /// period of the archive timer.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckInterval = TimeSpan.FromHours(6);

    // Shu oyna ichidagi qaydlar jonli bazada (SQLite) saqlanadi, undan eski
    // hisobot ma'lumotlari jadval xotirasidan olib tashlanadi va Arxiv
    // bazasiga ko'chiriladi.
    public static readonly TimeSpan LiveHistory = TimeSpan.FromDays(30);

    /// <summary>
    /// The private constructor does all startup I/O, so the first access to Current can block on
    /// disk, network and the API server start.
    /// </summary>
    public static AppStore Current { get; } = new();
    /// <summary>
    /// When stored data carries a higher version than this, LoadServer keeps the data for display
    /// but leaves saving disabled.
    /// </summary>
    public const int CurrentDataVersion = DataMigrator.CurrentDataVersion;

    /// <summary>
    /// Path of the older JSON store; the server reads it only when the SQLite repository returns no
    /// data.
    /// </summary>
    private readonly string _legacyJson;
    /// <summary>
    /// Null in Client mode, which is why server-only methods check it before use.
    /// </summary>
    private readonly SqliteStateRepository? _repo;
    /// <summary>
    /// Not readonly, because a host change, a key change or discovery replaces the client; each new
    /// client gets the current session token.
    /// </summary>
    private LocalApiClient? _client;
    private readonly LocalApiServer? _apiServer;
    private readonly PinAuthService? _auth;
    /// <summary>
    /// Save refuses to write while this is false, so data that failed to load, or a newer format,
    /// is never written over the stored copy.
    /// </summary>
    private bool _dataLoaded;
    /// <summary>
    /// Set when a revert reload fails or after a PIN or pairing change; it makes Save refuse and
    /// makes the next refresh reload even if the revision matches. SetData clears it.
    /// </summary>
    private bool _needsReload;
    /// <summary>
    /// RefreshAsync returns at once while either _refreshing or _saving is set, so a background
    /// refresh cannot replace Data while a client save is waiting for its answer.
    /// </summary>
    private bool _refreshing;
    private bool _saving;
    private Timer? _licenseTimer;
    private Timer? _archiveTimer;
    private CourierBridgeService? _courierBridge;
    private QrMenuBridgeService? _qrMenu;
    private TelegramDeliveryNotifier? _telegram;
    private TelegramReportNotifier? _telegramReports;
    private WaiterAppServer? _waiterApp;
    private TelegramOrderBotService? _orderBot;

    public PosUser? CurrentUser { get; set; }
    public AppData Data { get; private set; } = new();
    /// <summary>
    /// Empty until LoginAsync succeeds; every client built later gets this token, and Logout clears
    /// it.
    /// </summary>
    private string _sessionToken = "";
    public string LastError { get; private set; } = "";
    private readonly string _root = AppPaths.DataRoot;
    /// <summary>
    /// Lets only one server-side print job run at a time, whichever caller (UI, QR bridge, order
    /// bot or waiter app) started it.
    /// </summary>
    private readonly SemaphoreSlim _printGate = new(1, 1);
    public NodeSettings Node { get; }
    /// <summary>
    /// Compared without regard to case; any other value of Mode, including an empty one, makes the
    /// node a client.
    /// </summary>
    public bool IsServer => string.Equals(Node.Mode, "Server", StringComparison.OrdinalIgnoreCase);
    public bool IsClient => !IsServer;
    public string StatusLabel => IsServer ? $"SERVER • SQLite • :{Node.ApiPort}" : $"CLIENT • {Node.ServerHost}:{Node.ApiPort}";
    public bool NeedsApiKey { get; private set; }
    /// <summary>
    /// Raised only through RaiseDataReplaced, which logs a subscriber's exception instead of
    /// letting it reach the code that replaced the data.
    /// </summary>
    public event Action? DataReplaced;

    /// <summary>The open order of table tableNo, or null.</summary>
    public TableOrder? FindTable(int tableNo) => Data.Tables.FirstOrDefault(t => t.IsOpen && t.TableNo == tableNo);

    /// <summary>
    /// The service is only created in Server mode, so on a client this falls back to a fixed
    /// explanatory text.
    /// </summary>
    public string CourierBridgeStatus => _courierBridge?.Status ?? "Kuryer ko'prigi faqat SERVER kompyuterida ishlaydi";

    public string QrMenuStatus => _qrMenu?.Status ?? "QR menyu faqat SERVER kompyuterida ishlaydi";

    public void QrMenuResync() => _qrMenu?.RequestResync();

    /// <summary>
    /// Reads the latest stored data from the repository, falling back to Data, to see the menu and
    /// print settings. Lines are grouped by their menu item's PrinterGroup; an unknown item or a
    /// null group counts as Kitchen, and only a group named Bar, in any case, goes to the bar role.
    /// Example: lines in groups Bar, Kitchen and Grill make three tickets: one bar ticket and two
    /// separate kitchen tickets, because Grill is its own group but prints on the Kitchen role.
    /// </summary>
    private async Task PrintQrKitchenTicketAsync(QrKitchenTicket ticket)
    {
        var data = _repo?.Load() ?? Data;
        if (!data.Settings.AutoPrintKitchen) return;
        var source = $"Stol {ticket.TableNo} (QR)";
        foreach (var group in ticket.Lines.GroupBy(l => data.Menu.FirstOrDefault(m => m.Id == l.MenuItemId)?.PrinterGroup ?? "Kitchen"))
        {
            var role = group.Key.Equals("Bar", StringComparison.OrdinalIgnoreCase) ? "Bar" : "Kitchen";
            var text = ReceiptFormatter.KitchenTicket(data.Settings.RestaurantName,
                source + (role == "Bar" ? " / BAR" : ""), "QR menyu", group.ToList());
            // PrintAsync returns errors instead of throwing, so one failed group is logged and the
            // remaining groups still print.
            var error = await PrintAsync(role, text);
            if (error != null)
                AppLog.Warn($"QR buyurtma cheki chiqmadi ({source}): {error}");
        }
    }

    public string TelegramStatus => _telegram?.Status ?? "Telegram bot faqat SERVER kompyuterida sozlanadi";

    // Bo'sh qiymat = ilgarigi token saqlanib qoladi (ko'rsatilmaydi).
    public string? SaveTelegramSettings(bool enabled, string? newToken, string? chatId)
    {
        // Returns null on success, otherwise a message for the user; nothing is saved until all
        // checks pass.
        if (!IsServer) return "Telegram bot faqat SERVER kompyuterida sozlanadi.";
        chatId = (chatId ?? "").Trim();
        // A blank token means the stored protected token stays in place.
        var token = string.IsNullOrWhiteSpace(newToken) ? null : newToken.Trim();
        if (token != null && !TelegramSecrets.IsValidToken(token))
            return "Bot tokeni noto'g'ri formatda. BotFather bergan tokenni to'liq nusxalang (masalan 123456789:AA...).";
        // Turning the bot on needs a token, either given now or already stored.
        if (enabled && token == null && string.IsNullOrEmpty(Node.TelegramBotTokenProtected))
            return "Bot tokenini kiriting.";
        if (enabled && !TelegramSecrets.IsValidChatId(chatId))
            return "Kanalni kiriting: @kanal_nomi yoki -100... ko'rinishidagi ID.";
        // Chat o'zgarsa yoki xabarnoma endi yoqilsa — keyingi yangi yetkazib berishdan ishlaymiz.
        if ((enabled && !Node.TelegramEnabled) || !string.Equals(chatId, Node.TelegramChatId, StringComparison.Ordinal))
            Node.TelegramLastDeliveryId = -1;
        // Only the protected form of the token is kept in node settings.
        if (token != null) Node.TelegramBotTokenProtected = TelegramSecrets.Protect(token);
        Node.TelegramChatId = chatId;
        Node.TelegramEnabled = enabled;
        // The delivery notifier was given a getter for Node and a save callback rather than a
        // copy, so these fields are the same object it reads.
        NodeSettingsService.Save(Node);
        return null;
    }

    public string TelegramReportStatus => _telegramReports?.Status ?? "Hisobotlar faqat SERVER kompyuterida sozlanadi";

    /// <summary>
    /// A client lists no URLs, because only a server hosts the waiter app.
    /// </summary>
    public IReadOnlyList<string> WaiterAppUrls => IsServer
        ? WaiterAppServer.LocalUrls(Node.WaiterAppPort)
        : Array.Empty<string>();

    public string WaiterAppStatus => !IsServer
        ? "Ofitsiant ilovasi SERVER kompyuterida ishlaydi"
        : (_waiterApp?.IsRunning ?? false) ? $"Ishlayapti • port {Node.WaiterAppPort}" : "O'chirilgan";

    /// <summary>
    /// Aligns the waiter app with the settings: it stops a running server when the setting is off
    /// or the license plan lacks the feature, and otherwise starts one if none is running. Returns
    /// null on success or when nothing needed doing, and a message when startup fails.
    /// </summary>
    public async Task<string?> ApplyWaiterAppAsync()
    {
        if (!IsServer || _repo == null || _auth == null)
            return "Ofitsiant ilovasi faqat SERVER kompyuterida ishlaydi.";
        if (!Data.Settings.WaiterAppEnabled || !LicenseGate.Allows(PlanFeature.WaiterApp))
        {
            if (_waiterApp != null)
            {
                await _waiterApp.DisposeAsync();
                _waiterApp = null;
            }
            return null;
        }
        // A running server is left alone, so a changed WaiterAppPort takes effect only after the
        // app has been stopped and applied again.
        if (_waiterApp?.IsRunning ?? false) return null;
        try
        {
            // The print delegate sends waiter-app tickets through PrintAsync, so they share the
            // same printer resolution and print gate as local prints.
            _waiterApp = new WaiterAppServer(_repo, _auth, (role, text) => PrintAsync(role, text), Node.WaiterAppPort);
            await _waiterApp.StartAsync();
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Ofitsiant ilovasi ishga tushmadi", ex);
            // Cleared so that the next call tries a fresh start instead of seeing a failed
            // instance.
            _waiterApp = null;
            return $"Ofitsiant ilovasi ishga tushmadi (port {Node.WaiterAppPort} band bo'lishi mumkin): {ex.Message}";
        }
    }

    public string OrderBotStatus => _orderBot?.Status ?? "Buyurtma boti faqat SERVER kompyuterida ishlaydi";

    // Bo'sh qiymat = ilgarigi token saqlanib qoladi.
    public string? SaveOrderBotSettings(bool enabled, string? newToken)
    {
        if (!IsServer) return "Buyurtma boti faqat SERVER kompyuterida sozlanadi.";
        var token = string.IsNullOrWhiteSpace(newToken) ? null : newToken.Trim();
        if (token != null && !TelegramSecrets.IsValidToken(token))
            return "Bot tokeni noto'g'ri formatda. BotFather bergan tokenni to'liq nusxalang (masalan 123456789:AA...).";
        if (enabled && token == null && string.IsNullOrEmpty(Node.OrderBotTokenProtected))
            return "Buyurtma boti tokenini kiriting.";
        // Xabarnoma boti bilan bir xil token ikki polling instance'iga olib keladi —
        // Telegram'da bir token uchun faqat bitta getUpdates ulanadi.
        var notifierToken = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        // Compares plaintext tokens: the new one if given, otherwise the stored order-bot token,
        // against the notifier's token. The check applies only when enabling, so a matching pair
        // can still be saved while the bot is off.
        var proposed = token ?? TelegramSecrets.Unprotect(Node.OrderBotTokenProtected);
        if (enabled && proposed != null && string.Equals(proposed, notifierToken, StringComparison.Ordinal))
            return "Buyurtma uchun ALOHIDA bot oching (@BotFather → /newbot). Kanal/hisobot boti bilan bir xil bo'lsa, ikkalasi ham ishlamaydi.";
        if (token != null)
        {
            Node.OrderBotTokenProtected = TelegramSecrets.Protect(token);
            Node.OrderBotUpdateOffset = 0; // yangi bot — eski update offset'i mos kelmaydi
        }
        Node.OrderBotEnabled = enabled;
        NodeSettingsService.Save(Node);
        return null;
    }

    /// <summary>
    /// Receives the data snapshot from the OrderPlaced event instead of using Data, so the menu
    /// lookup matches what the bot used. Grouping follows the QR ticket rules, and orders without
    /// lines print nothing.
    /// </summary>
    private async Task PrintBotKitchenTicketAsync(DeliveryOrder order, AppData data)
    {
        if (!data.Settings.AutoPrintKitchen || order.Lines.Count == 0) return;
        try
        {
            // The whole loop is wrapped because the event handler discards this task, so no caller
            // would see an exception.
            foreach (var group in order.Lines.GroupBy(l => data.Menu.FirstOrDefault(m => m.Id == l.MenuItemId)?.PrinterGroup ?? "Kitchen"))
            {
                var role = group.Key.Equals("Bar", StringComparison.OrdinalIgnoreCase) ? "Bar" : "Kitchen";
                var text = ReceiptFormatter.KitchenTicket(data.Settings.RestaurantName,
                    $"Dastavka #{order.Id} (Telegram)" + (role == "Bar" ? " / BAR" : ""), order.Type, group.ToList());
                var error = await PrintAsync(role, text);
                if (error != null)
                    AppLog.Warn($"Telegram buyurtmasi #{order.Id}: {role} cheki chiqmadi — {error}");
            }
        }
        catch (Exception ex)
        {
            // Chek chiqmasa ham buyurtma kassa/Saboy'ga tushgan bo'lishi kerak
            AppLog.Error($"Telegram buyurtmasi #{order.Id}: oshxona chekini chiqarishda xato", ex);
        }
    }

    // Kanal kutish — botga biror odam /start yoki /chatid yozganini kutadi
    public async Task<(List<TelegramBotApi.Chat> Chats, string? Error)> FindTelegramChatsAsync()
    {
        if (!IsServer) return (new(), "Telegram faqat SERVER kompyuterida sozlanadi.");
        var token = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token)) return (new(), "Avval bot tokenini kiriting va SAQLASH bosing.");
        try
        {
            var chats = await new TelegramBotApi().GetRecentPrivateChatsAsync(token);
            return (chats, null);
        }
        catch (TelegramSendException ex) { return (new(), ex.Message); }
    }

    /// <summary>
    /// An empty chatId is accepted and clears the recipient and its title; a non-empty one must
    /// pass the chat id format check.
    /// </summary>
    public string? SaveTelegramReportSettings(string chatId, string chatTitle, bool z, bool daily, string dailyTime, bool alerts)
    {
        if (!IsServer) return "Telegram faqat SERVER kompyuterida sozlanadi.";
        chatId = (chatId ?? "").Trim();
        if (chatId.Length > 0 && !TelegramSecrets.IsValidChatId(chatId))
            return "Oluvchi noto'g'ri. QIDIRISH tugmasi bilan tanlang.";
        // The time is checked only when the daily report is on; with it off, the stored daily time
        // is kept as it was.
        if (daily && !TelegramReportNotifier.TryParseTime(dailyTime, out _))
            return "Kunlik hisobot vaqtini SS:DD ko'rinishida kiriting (masalan 23:30).";
        // Yangi/o'zgargan oluvchi, yoki TAZDAN yoqilgan rejim — o'sha vaqtgacha
        // bo'lgan hech narsa yuborilmaydi va yubormagan narsaga "oxirgi X vaqt"
        // ham chiqmasligi kerak (orqa sanalar + vaqt yorlig'i = ma'lumot aldovi).
        bool chatChanged = chatId != Node.TelegramReportChatId;
        // A null dailyTime gives null after trimming, which never equals the stored time, so it
        // counts as changed.
        bool timeChanged = !string.Equals(dailyTime?.Trim(), Node.TelegramReportDailyTime, StringComparison.Ordinal);
        // Each flag is true only for a report that is on and is either newly switched on or aimed
        // at a new chat; the daily flag also turns true on a new time. Example: Z already on for
        // the same chat gives zEnabledNow false, so its progress is untouched, while moving the
        // daily time from 22:00 to 23:30 gives dailyEnabledNow true.
        bool zEnabledNow = z && (chatChanged || !Node.TelegramReportZ);
        bool dailyEnabledNow = daily && (chatChanged || !Node.TelegramReportDaily || timeChanged);
        bool alertsEnabledNow = alerts && (chatChanged || !Node.TelegramReportAlerts);
        Node.TelegramReportChatId = chatId;
        Node.TelegramReportChatTitle = chatId.Length == 0 ? "" : (chatTitle ?? "").Trim();
        Node.TelegramReportZ = z;
        Node.TelegramReportDaily = daily;
        if (daily) Node.TelegramReportDailyTime = dailyTime.Trim();
        Node.TelegramReportAlerts = alerts;
        // Node is passed in before the save below, so anything recorded on it here is persisted by
        // the same Save call.
        TelegramReportNotifier.StartFromNow(Node, Data, DateTime.Now,
            zEnabledNow, dailyEnabledNow, alertsEnabledNow);
        NodeSettingsService.Save(Node);
        return null;
    }

    // Zaxira nusxa jonli bazadan olinadi va zip qilib yuboriladi — backup tugmasidagi
    // bilan bir xil mexanizm
    public async Task<string?> SendBackupToTelegramAsync()
    {
        if (IsClient || _repo == null)
            return "Zaxira nusxani SERVER kompyuteri yuboradi — shu tugmani SERVER'da bosing.";
        var token = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token))
            return "Sozlamalar → Telegram bot: bot tokenini kiriting.";
        if (string.IsNullOrWhiteSpace(Node.TelegramReportChatId))
            return "Sozlamalar → Telegram bot: hisobot oluvchini tanlang.";
        var dir = Path.Combine(Path.GetTempPath(), "CYLABEX_TelegramBackup");
        // The stamp is to the minute, so two sends within one minute reuse the same names; the
        // existing zip is deleted first because ZipArchiveMode.Create does not open over an
        // existing file.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
        var db = Path.Combine(dir, "CYLABEX_" + stamp + ".db");
        var zip = Path.Combine(dir, "CYLABEX_backup_" + stamp + ".zip");
        try
        {
            Directory.CreateDirectory(dir);
            if (File.Exists(zip)) File.Delete(zip);
            _repo.BackupToFile(db);
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                archive.CreateEntryFromFile(db, Path.GetFileName(db), System.IO.Compression.CompressionLevel.Optimal);
            await new TelegramBotApi().SendDocumentAsync(token, Node.TelegramReportChatId, zip,
                $"CYLABEX zaxira nusxa • {Data.Settings.RestaurantName} • {DateTime.Now:dd.MM.yyyy HH:mm}");
            // Recorded only after a successful send; TryDailyBackup compares this date with today
            // to avoid a second automatic send on the same day.
            Node.TelegramLastBackupDate = DateTime.Today.ToString("yyyy-MM-dd");
            NodeSettingsService.Save(Node);
            return null;
        }
        catch (TelegramSendException ex) { return ex.Message; }
        catch (IOException ex)
        {
            // Fayl band/diskda joy yo'q — sahifa sukut saqlamasin, foydalanuvchi sababini ko'rsin
            AppLog.Error("Telegram zaxira tayyorlanmadi", ex);
            return "Zaxira faylini tayyorlab bo'lmadi: " + ex.Message;
        }
        finally
        {
            try
            {
                // A failed delete is logged rather than thrown, so it cannot hide the result or
                // the exception from the try block.
                if (File.Exists(db)) File.Delete(db);
                if (File.Exists(zip)) File.Delete(zip);
            }
            catch (IOException ex) { AppLog.Warn("Vaqtinchalik zaxira fayli o'chirilmadi", ex); }
        }
    }

    /// <summary>
    /// Computes the report from the in-memory Data at the current time: an X report while the shift
    /// is open, a Z report once it is closed.
    /// </summary>
    public async Task<string?> SendShiftReportNowAsync()
    {
        if (IsClient)
            return "Telegram'ga hisobotni SERVER kompyuteri yuboradi — shu tugmani SERVER'da bosing.";
        var token = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token))
            return "Sozlamalar → Telegram bot: bot tokenini kiriting.";
        if (string.IsNullOrWhiteSpace(Node.TelegramReportChatId))
            return "Sozlamalar → Telegram bot: hisobot oluvchini tanlang.";
        var title = Data.Shift.IsOpen ? "X HISOBOT" : "Z HISOBOT";
        var metrics = ShiftReports.Compute(Data, Data.Shift, DateTime.Now);
        var text = ShiftReports.ShiftTelegram(metrics, title, Data.Settings.RestaurantName);
        try
        {
            await new TelegramBotApi().SendMessageAsync(token, Node.TelegramReportChatId, text);
            return null;
        }
        catch (TelegramSendException ex) { return ex.Message; }
    }

    /// <summary>
    /// Sends to the report recipient and escapes the restaurant name, because the message uses
    /// HTML-style bold markup.
    /// </summary>
    public async Task<string?> SendTelegramReportTestAsync()
    {
        if (IsClient) return "Telegram faqat SERVER kompyuterida sozlanadi.";
        var token = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token)) return "Avval bot tokenini kiriting va SAQLASH bosing.";
        if (string.IsNullOrWhiteSpace(Node.TelegramReportChatId))
            return "Avval hisobot oluvchini tanlang va SAQLASH bosing.";
        try
        {
            await new TelegramBotApi().SendMessageAsync(token, Node.TelegramReportChatId,
                "✅ <b>CYLABEX</b> — " + TelegramMessages.Escape(Data.Settings.RestaurantName) + "\nHisobotlar shu chatga keladi.");
            return null;
        }
        catch (TelegramSendException ex) { return ex.Message; }
    }

    /// <summary>
    /// Sends to TelegramChatId, the channel set through SaveTelegramSettings, rather than to the
    /// report recipient.
    /// </summary>
    public async Task<string?> SendTelegramTestAsync()
    {
        if (IsClient) return "Telegram bot faqat SERVER kompyuterida sozlanadi.";
        var token = TelegramSecrets.Unprotect(Node.TelegramBotTokenProtected);
        if (string.IsNullOrWhiteSpace(token)) return "Avval bot tokenini kiriting va SAQLASH bosing.";
        try
        {
            await new TelegramBotApi().SendMessageAsync(token, Node.TelegramChatId,
                TelegramMessages.Test(Data.Settings.RestaurantName, DateTime.Now));
            return null;
        }
        catch (TelegramSendException ex) { return ex.Message; }
    }

    private AppStore()
    {
        Directory.CreateDirectory(_root);
        _legacyJson = Path.Combine(_root, "data.json");
        Node = NodeSettingsService.Load();
        // Set before any TelegramBotApi is created, since each send below builds a new instance.
        TelegramBotApi.DefaultBaseUrl = Node.TelegramApiBaseUrl;
        if (IsServer)
        {
            // Runs before the API server is built, because LocalApiServer receives Node.ApiKey as
            // it stands at that moment.
            EnsureServerApiKey();
            LicenseService.LoadCached();
            _repo = new SqliteStateRepository(Path.Combine(_root, "cylabex.db"));
            LoadServer();
            // The daily backup runs only when the data loaded, so a failed or newer-format load is
            // never copied into the backup rotation.
            if (_dataLoaded && Data.Settings.AutoDailyBackup) TryDailyBackup();
            _auth = new PinAuthService(_repo);
            var cert = LanCertificate.LoadOrCreate(Path.Combine(_root, "lan-cert.dat"));
            // DiscoveryPort is the same port passed to DiscoverServerAsync on clients.
            _apiServer = new LocalApiServer(_repo, Node.ApiPort, Node.ApiKey, null, LocalApiServer.DiscoveryPort, _auth, cert, null);
            // Archiving first runs 30 seconds after startup and then every six hours; the license
            // check first runs only after six hours.
            _archiveTimer = new Timer(_ => ArchiveOldHistory(), null, TimeSpan.FromSeconds(30), LicenseRecheckInterval);
            // The task is discarded; RecheckLicenseAsync catches and logs its own exceptions.
            _licenseTimer = new Timer(_ => { _ = RecheckLicenseAsync(); }, null, LicenseRecheckInterval, LicenseRecheckInterval);
            // All bridge and bot services share the one repository and persist Node through the
            // same save callback, so settings they change are written to the node settings file.
            _courierBridge = new CourierBridgeService(_repo, () => Node, () => NodeSettingsService.Save(Node),
                () => LicenseService.LoadCached().LicenseKey);
            _courierBridge.Start();
            _qrMenu = new QrMenuBridgeService(_repo, () => Node, () => NodeSettingsService.Save(Node),
                PrintQrKitchenTicketAsync);
            _qrMenu.Start();
            _telegram = new TelegramDeliveryNotifier(_repo, () => Node, () => NodeSettingsService.Save(Node));
            _telegram.Start();
            _telegramReports = new TelegramReportNotifier(_repo, () => Node, () => NodeSettingsService.Save(Node));
            _telegramReports.Start();
            _orderBot = new TelegramOrderBotService(_repo, () => Node, () => NodeSettingsService.Save(Node),
                Path.Combine(_root, "telegram-orderbot.json"));
            // The handler discards the print task; PrintBotKitchenTicketAsync logs its own
            // failures, so the order is not affected.
            _orderBot.OrderPlaced += (order, data) => _ = PrintBotKitchenTicketAsync(order, data);
            _orderBot.Start();
            // Started only if the data loaded and the setting is on; the license plan check
            // happens inside ApplyWaiterAppAsync.
            if (_dataLoaded && Data.Settings.WaiterAppEnabled) _ = ApplyWaiterAppAsync();
            // Blocks until the API server has started; a failure is logged and shown through
            // LastError, but the rest of the server startup stays in place.
            try { _apiServer.StartAsync(default).GetAwaiter().GetResult(); }
            catch (Exception ex) { AppLog.Error("API server ishga tushmadi", ex); LastError = "API server ishga tushmadi: " + ex.Message; }
        }
        else
        {
            // The session token is still empty here, so the first load runs before any login.
            _client = CreateClient();
            _client.SetSessionToken(_sessionToken);
            LoadClient();
        }
    }

    /// <summary>
    /// Runs on a timer thread; every exception is caught and logged, since an unhandled exception
    /// in a timer callback would end the process.
    /// </summary>
    private void ArchiveOldHistory()
    {
        try
        {
            // Records older than now minus LiveHistory move to the archive; on a client _repo is
            // null and the count is 0.
            var moved = _repo?.ArchiveOlderThan(DateTime.Now - LiveHistory) ?? 0;
            if (moved > 0) AppLog.Info($"Arxivga ko'chirildi: {moved} ta eski yozuv.");
        }
        catch (Exception ex) { AppLog.Error("Eski tarixni arxivlashda xato", ex); }
    }

    /// <summary>
    /// The range is half-open: from is included and to is excluded.
    /// </summary>
    public List<PaymentRecord> PaymentsBetween(DateTime from, DateTime to)
    {
        var live = Data.Payments.Where(p => p.Time >= from && p.Time < to).ToList();
        // Archiving moves records older than LiveHistory, and the timer fires only every 6 hours.
        // The extra day of margin reads the archive a day early, so nothing moved near the cutoff
        // is missed. Example: with a 30-day window, only a range starting 29 or fewer days ago
        // reads live data alone.
        if (from >= DateTime.Now - LiveHistory + TimeSpan.FromDays(1)) return live; // jonli baza yetarli
        try
        {
            var archived = IsServer
                ? _repo?.LoadArchivedPayments(from, to) ?? new()
                : UiWait.Run(() => _client!.GetArchivedPaymentsAsync(from, to));
            // A record is identified by its receipt number plus exact time in ticks, so a payment
            // found both live and in the archive keeps only its live copy.
            var keys = live.Select(p => p.ReceiptNo + "|" + p.Time.Ticks).ToHashSet();
            return live.Concat(archived.Where(p => !keys.Contains(p.ReceiptNo + "|" + p.Time.Ticks))).ToList();
        }
        catch (Exception ex) when (ex is ServerApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            AppLog.Warn("Arxivdagi to'lovlar o'qilmadi — hisobotda faqat oxirgi 30 kun", ex);
            return live;
        }
    }

    /// <summary>
    /// Runs from the license timer; besides logging an inactive license, it stops the waiter app
    /// once the plan no longer allows it, but never starts it.
    /// </summary>
    private async Task RecheckLicenseAsync()
    {
        try
        {
            var state = await LicenseService.GetEffectiveStateAsync(Node.LicenseBaseUrl);
            if (!state.Valid)
                AppLog.Warn("Davriy tekshiruv: litsenziya faol emas — " + state.Message);
            if (!LicenseGate.Allows(PlanFeature.WaiterApp) && _waiterApp != null)
            {
                await _waiterApp.DisposeAsync();
                _waiterApp = null;
            }
        }
        catch (Exception ex) { AppLog.Error("Davriy litsenziya tekshiruvi xatosi", ex); }
    }

    /// <summary>
    /// The callback receives the thumbprint of the server certificate and stores it when it differs
    /// from the saved one, without regard to case; a failed save is only logged, so the connection
    /// still goes ahead.
    /// </summary>
    public LocalApiClient CreateClient() =>
        new(Node.ServerUrl, Node.ApiKey, Node.ServerCertSha256, thumbprint =>
        {
            if (string.Equals(Node.ServerCertSha256, thumbprint, StringComparison.OrdinalIgnoreCase)) return;
            Node.ServerCertSha256 = thumbprint;
            try { NodeSettingsService.Save(Node); }
            catch (IOException ex) { AppLog.Warn("Server sertifikati izi saqlanmadi", ex); }
        });

    /// <summary>
    /// Creates and saves a key only when none is set, so a key already given to clients stays the
    /// same across restarts.
    /// </summary>
    private void EnsureServerApiKey()
    {
        if (!string.IsNullOrWhiteSpace(Node.ApiKey)) return;
        Node.ApiKey = LanSecurity.GenerateApiKey();
        NodeSettingsService.Save(Node);
        AppLog.Info("Yangi LAN API kaliti yaratildi.");
    }

    /// <summary>
    /// Load order: repository data first; if there is none, the legacy JSON file is imported; if
    /// that is absent too, seed data is saved. Data with a newer version is shown but leaves
    /// _dataLoaded false, so Save stays blocked. Any exception leaves empty defaults with saving
    /// blocked.
    /// </summary>
    private void LoadServer()
    {
        try
        {
            var repo = _repo ?? throw new InvalidOperationException("SQLite repository ishga tushmagan.");
            var loaded = repo.Load();
            if (loaded != null && loaded.DataVersion > CurrentDataVersion)
            {
                Data = loaded;
                LastError = new NewerDataFormatException(loaded.DataVersion).Message;
                AppLog.Error(LastError, null);
                return;
            }
            if (loaded != null)
            {
                Data = loaded;
            }
            else if (File.Exists(_legacyJson))
            {
                // A JSON file that deserializes to null is replaced with seed data.
                Data = JsonSerializer.Deserialize<AppData>(File.ReadAllText(_legacyJson)) ?? Seed();
                MigrateLegacyData();
                repo.Save(Data, true);
                // The repository now returns data, so later starts never reach the JSON branch; a
                // failed rename is only logged.
                try { File.Move(_legacyJson, _legacyJson + ".migrated", true); }
                catch (IOException ex) { AppLog.Warn("data.json nomi o'zgartirilmadi", ex); }
            }
            else
            {
                Data = Seed();
                repo.Save(Data, false);
            }
            // Migration runs again on every load path, and the result is saved only when
            // DataMigrator reports a change.
            if (MigrateLegacyData()) repo.Save(Data, true);
            _dataLoaded = true;
        }
        catch (Exception ex)
        {
            AppLog.Error("SQLite bazasi o'qilmadi", ex);
            LastError = "Baza o'qilmadi: " + ex.Message + ". Ma'lumot himoyasi uchun saqlash o'chirildi — backup'dan tiklang yoki texnik yordamga murojaat qiling.";
            // Empty but migrated defaults give the UI something to show, while _dataLoaded stays
            // false.
            Data = new AppData();
            MigrateLegacyData();
        }
    }

    /// <summary>
    /// Blocks on the network. Without an API key it stops at once and sets NeedsApiKey. An
    /// unauthorized answer sets NeedsApiKey and skips discovery; any other failure tries discovery
    /// when AutoDiscover is on, and otherwise leaves empty data with the reason in LastError.
    /// </summary>
    private void LoadClient()
    {
        _dataLoaded = false;
        if (string.IsNullOrWhiteSpace(Node.ApiKey))
        {
            NeedsApiKey = true;
            LastError = "CLIENT uchun server API kaliti kiritilmagan.";
            Data = new AppData();
            return;
        }
        try
        {
            var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
            SetData(client.GetDataAsync().GetAwaiter().GetResult());
            // Cleared only after the data arrived and SetData marked it loaded.
            LastError = "";
            NeedsApiKey = false;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Serverga ulanib bo'lmadi (" + Node.ServerUrl + ")", ex);
            NeedsApiKey = ex is ServerApiException { IsUnauthorized: true };
            if (!NeedsApiKey && Node.AutoDiscover && TryDiscoverAndLoad()) return;
            LastError = NetworkErrors.Describe(ex, Node.ServerUrl);
            Data = new AppData();
        }
    }

    private bool TryDiscoverAndLoad()
    {
        try
        {
            // Blocking discovery with the current key and ports; an empty result counts as not
            // found.
            var host = LocalApiClient.DiscoverServerAsync(Node.ApiKey, Node.ApiPort, LocalApiServer.DiscoveryPort, 1500).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(host)) return false;
            // The found host is saved before loading, so later starts connect to it directly.
            Node.ServerHost = host;
            NodeSettingsService.Save(Node);
            _client = CreateClient();
            _client.SetSessionToken(_sessionToken);
            SetData(_client.GetDataAsync().GetAwaiter().GetResult());
            LastError = "";
            AppLog.Info("Server avtomatik topildi: " + host);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Server avtomatik topilmadi", ex);
            return false;
        }
    }

    public static string? NormalizeServerHost(string? input)
    {
        var host = (input ?? "").Trim();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host.Substring(scheme + 3);
        host = host.Split('/')[0];
        var colon = host.LastIndexOf(':');
        // The port is stripped only when there is exactly one colon, so an IPv6 literal keeps its
        // colons and is then turned down by the address-family check.
        if (colon > 0 && host.Count(c => c == ':') == 1) host = host.Substring(0, colon);
        if (Regex.IsMatch(host, "^[0-9.]+$"))
            return Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(host, out var ipv4) ? ipv4.ToString() : null;
        if (IPAddress.TryParse(host, out var ip))
            return ip.AddressFamily == AddressFamily.InterNetwork ? ip.ToString() : null;
        // Dot-separated labels of 1 to 63 letters, digits or hyphens, each starting and ending
        // with a letter or digit.
        return Regex.IsMatch(host, "^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$")
            ? host
            : null;
    }

    /// <summary>
    /// Always false in Server mode; otherwise it saves the host, rebuilds the client with the
    /// current session and reloads, raising DataReplaced only when the load succeeded.
    /// </summary>
    public bool ConfigureClientServer(string host)
    {
        if (!IsClient) return false;
        var normalized = NormalizeServerHost(host);
        if (normalized == null)
        {
            LastError = "Server manzili noto'g'ri. Masalan: 192.168.1.10";
            return false;
        }
        Node.ServerHost = normalized;
        NodeSettingsService.Save(Node);
        _client = CreateClient();
        _client.SetSessionToken(_sessionToken);
        LoadClient();
        if (_dataLoaded) RaiseDataReplaced();
        return _dataLoaded;
    }

    /// <summary>
    /// The key is saved before the test load, so an unusable key stays stored; the result shows
    /// whether data could be loaded with it.
    /// </summary>
    public bool ConfigureClientApiKey(string apiKey)
    {
        if (!IsClient) return false;
        Node.ApiKey = LanSecurity.TidyUserKey(apiKey);
        NodeSettingsService.Save(Node);
        _client = CreateClient();
        _client.SetSessionToken(_sessionToken);
        LoadClient();
        if (_dataLoaded) RaiseDataReplaced();
        return _dataLoaded;
    }

    /// <summary>
    /// CurrentUser is pointed at the fresh copy with the same id, so role or name changes show up;
    /// if the user is missing from the fresh data, the old object is kept.
    /// </summary>
    private void SetData(AppData fresh)
    {
        Data = fresh;
        if (CurrentUser != null)
            CurrentUser = fresh.Users?.FirstOrDefault(u => u.Id == CurrentUser.Id) ?? CurrentUser;
        MigrateLegacyData();
        _dataLoaded = true;
        _needsReload = false;
    }

    /// <summary>
    /// Returns true only when Data was replaced. A client first asks for the revision alone and
    /// fetches the full data only if it differs or a reload is pending. Example: local 42 and
    /// server 42 means no fetch; server 43 means a fetch; a fetched revision of 41 is thrown away
    /// unless a reload is pending.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        if (_refreshing || _saving) return false;
        _refreshing = true;
        try
        {
            if (IsServer) return RefreshFromRepository();
            if (_client == null) return false;
            var client = _client;
            var revision = await client.GetRevisionAsync(ct);
            if (!_needsReload && _dataLoaded && revision == Data.Revision)
            {
                LastError = "";
                return false;
            }
            var fresh = await client.GetDataAsync(ct);
            if (!_needsReload && _dataLoaded && fresh.Revision <= Data.Revision) return false;
            SetData(fresh);
            LastError = "";
            NeedsApiKey = false;
            RaiseDataReplaced();
            return true;
        }
        catch (ServerApiException ex)
        {
            // Sets NeedsApiKey from whether this error is an authorization failure, and clears it
            // on any other server error.
            NeedsApiKey = ex.IsUnauthorized;
            LastError = ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException or JsonException)
        {
            LastError = ex is OperationCanceledException ? "Server javob bermadi (timeout)." : ex.Message;
            return false;
        }
        finally
        {
            // Runs on the server path too, which returns from inside the try block.
            _refreshing = false;
        }
    }

    private bool RefreshFromRepository()
    {
        if (_repo == null || !_dataLoaded) return false;
        // A cheap revision read avoids loading the full state when nothing changed.
        if (!_needsReload && _repo.GetRevision() == Data.Revision) return false;
        var fresh = _repo.Load();
        if (fresh == null) return false;
        SetData(fresh);
        RaiseDataReplaced();
        return true;
    }

    private void RaiseDataReplaced()
    {
        try { DataReplaced?.Invoke(); }
        catch (Exception ex) { AppLog.Error("DataReplaced obunachisida xato", ex); }
    }

    /// <summary>
    /// The bool result means the data changed, which LoadServer uses to decide whether to save
    /// again.
    /// </summary>
    private bool MigrateLegacyData() => DataMigrator.Migrate(Data);

    /// <summary>Shows Save's messages (text, warning rather than error); tests, where WPF cannot load, record them instead.</summary>
    internal static Action<string, bool> SaveMessage { get; set; } = (text, warning) =>
        MessageBox.Show(text, "CYLABEX", MessageBoxButton.OK, warning ? MessageBoxImage.Warning : MessageBoxImage.Error);

    /// <summary>
    /// Returns true when written. The server path writes only if the stored revision still equals
    /// Data.Revision, and a null result means another terminal saved first. Any failure reloads the
    /// stored data, so the last action is dropped, and the user is told why.
    /// </summary>
    public bool Save()
    {
        if (!_dataLoaded)
        {
            SaveMessage("Ma'lumot to'g'ri yuklanmagani uchun saqlash bloklangan.\n" + LastError,
                false);
            return false;
        }
        if (_needsReload)
        {
            // After the revert, _needsReload is still true only if the reload failed, which
            // chooses the first message; a successful reload cleared it through SetData, which
            // gives the second.
            RevertUnsavedChanges();
            SaveMessage(_needsReload
                    ? "Server bilan aloqa tiklanmadi. Amal saqlanmadi."
                    : "Ma'lumot yangilandi (oldingi saqlanmagan amal bekor qilindi). Amalni qayta bajaring.",
                true);
            return false;
        }
        try
        {
            if (IsServer)
            {
                var repo = _repo ?? throw new InvalidOperationException("SQLite repository ishga tushmagan.");
                int? actorId = CurrentUser?.Id;
                // Inside the conditional write, stored PIN hashes are carried over into the
                // incoming data, and the change is checked against the stored copy of the current
                // user. When no user is logged in, or that user is missing from the stored data,
                // the check is skipped.
                if (repo.SaveIfRevision(Data, Data.Revision, (incoming, stored) =>
                    {
                        PinAuthService.PreserveStoredPins(incoming, stored);
                        var actor = actorId == null ? null : stored?.Users.FirstOrDefault(u => u.Id == actorId);
                        if (actor != null) ChangeAuthorizer.Authorize(stored, incoming, actor);
                    }) == null)
                    throw new ServerApiException(HttpStatusCode.Conflict, "Ma'lumot boshqa terminalda o'zgardi. Ma'lumot yangilandi, amalni qayta bajaring.");
            }
            else
            {
                var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
                // The revision the server returns is written into Data, so the next save and
                // refresh compare against the saved state.
                var snapshot = Data;
                // Blocks RefreshAsync while the save is waiting, so the server's answer is applied
                // to the same Data object that was sent.
                _saving = true;
                try
                {
                    Data.Revision = UiWait.Run(() => client.SaveDataAsync(snapshot));
                }
                finally
                {
                    _saving = false;
                }
            }
            LastError = "";
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Ma'lumot saqlanmadi", ex);
            LastError = ex.Message;
            // Any client failure other than a server error reply, such as a timeout or a dropped
            // connection, may still have reached the server. So the user gets a warning to check
            // the state instead of an error.
            var uncertain = IsClient && ex is not ServerApiException;
            RevertUnsavedChanges();
            SaveMessage(uncertain
                    ? "Server javob bermadi. Amal serverda saqlangan BO'LISHI MUMKIN — ma'lumotlar qayta yuklandi.\n\nQAYTA BAJARISHDAN OLDIN stol/buyurtma holatini tekshiring.\n\n" + ex.Message
                    : "Ma'lumot saqlanmadi:\n" + ex.Message + "\n\nOxirgi amal bekor qilindi, ma'lumotlar qayta yuklandi.",
                uncertain);
            return false;
        }
    }

    /// <summary>
    /// Replaces Data with the stored copy and raises DataReplaced. If the reload fails,
    /// _needsReload blocks Save until a later refresh loads data.
    /// </summary>
    private void RevertUnsavedChanges()
    {
        try
        {
            if (IsServer)
            {
                var stored = _repo?.Load() ?? throw new InvalidOperationException("Bazadan qayta o'qib bo'lmadi.");
                SetData(stored);
            }
            else
            {
                var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
                SetData(UiWait.Run(() => client.GetDataAsync()));
            }
            RaiseDataReplaced();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Saqlanmagan o'zgarishlarni bekor qilish uchun qayta yuklab bo'lmadi", ex);
            _needsReload = true;
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a message, and never throws. The number of copies is
    /// clamped to 1–5, so 0 becomes 1 and 10 becomes 5. A client forwards the job to the server;
    /// the server resolves the printer for the role from its settings and prints there.
    /// </summary>
    public async Task<string?> PrintAsync(string role, string text, int copies = 1)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Print matni bo'sh.";
        copies = Math.Clamp(copies, 1, 5);
        try
        {
            if (IsServer)
            {
                var printer = LocalApiServer.ResolvePrinter(Data, role);
                if (string.IsNullOrWhiteSpace(printer))
                    return role + " printeri tanlanmagan. Sozlamalar > Printerlar bo'limidan printer tanlang va saqlang.";
                var settings = Data.Settings;
                await _printGate.WaitAsync();
                try
                {
                    // Printing runs on the thread pool while the gate is held, so the caller's
                    // thread is not blocked and jobs do not interleave.
                    await Task.Run(() =>
                    {
                        for (var i = 0; i < copies; i++)
                            WindowsPrinterService.PrintForRole(printer, role, text, settings);
                    });
                }
                finally
                {
                    _printGate.Release();
                }
            }
            else
            {
                var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
                await client.PrintAsync(new PrintJobRequest { Role = role, Text = text, Copies = copies });
            }
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Print xatosi (" + role + ")", ex);
            return "Print xatosi: " + ex.Message;
        }
    }

    /// <summary>
    /// A failed login leaves the previous session and user untouched. On success the token goes to
    /// both this store and the current client, and CurrentUser prefers the copy in Data over the
    /// one in the response.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string pin, CancellationToken ct = default)
    {
        LoginResponse result;
        if (IsServer)
        {
            var auth = _auth ?? throw new InvalidOperationException("Autentifikatsiya servisi ishga tushmagan.");
            // The server logs in directly through PinAuthService, marked as local.
            result = await Task.Run(() => auth.Login(pin, "local"), ct);
        }
        else
        {
            var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
            result = await client.LoginAsync(pin, ct);
        }
        if (result.Success && result.User != null)
        {
            _sessionToken = result.Token;
            _client?.SetSessionToken(result.Token);
            CurrentUser = Data.Users.FirstOrDefault(u => u.Id == result.User.Id) ?? result.User;
        }
        return result;
    }

    /// <summary>
    /// Returns null on success or an error text; the request carries the current session token for
    /// authorization. A successful change forces a reload. If that refresh is skipped because
    /// another refresh or a save is running, or if it fails, _needsReload stays set and Save
    /// refuses until a later refresh.
    /// </summary>
    public async Task<string?> SetPinAsync(int userId, string newPin, bool mustChange = true, CancellationToken ct = default)
    {
        var request = new SetPinRequest { Token = _sessionToken, UserId = userId, NewPin = newPin, MustChange = mustChange };
        SetPinResponse response;
        try
        {
            if (IsServer)
            {
                var auth = _auth ?? throw new InvalidOperationException("Autentifikatsiya servisi ishga tushmagan.");
                response = await Task.Run(() => auth.SetPin(request), ct);
            }
            else
            {
                var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
                response = await client.SetPinAsync(request, ct);
            }
        }
        catch (Exception ex) when (ex is ServerApiException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            AppLog.Warn("PIN o'rnatilmadi", ex);
            return ex is OperationCanceledException ? "Server javob bermadi." : ex.Message;
        }
        if (!response.Success) return response.Error;
        _needsReload = true;
        await RefreshAsync(ct);
        return null;
    }

    /// <summary>
    /// Follows the same pattern as SetPinAsync: transport failures become an Error in the response,
    /// and a successful code forces a reload so the stored pairing shows up in Data.
    /// </summary>
    public async Task<CourierPairCodeResponse> CreateCourierPairCodeAsync(int courierId, CancellationToken ct = default)
    {
        CourierPairCodeResponse result;
        try
        {
            if (IsServer)
            {
                var repo = _repo ?? throw new InvalidOperationException("SQLite repository ishga tushmagan.");
                var actor = CurrentUser;
                result = await Task.Run(() => CourierPairing.CreateCode(repo, actor, courierId, DateTime.UtcNow), ct);
            }
            else
            {
                var client = _client ?? throw new InvalidOperationException("LAN API client ishga tushmagan.");
                result = await client.CreateCourierPairCodeAsync(
                    new CourierPairCodeRequest { Token = _sessionToken, CourierId = courierId }, ct);
            }
        }
        catch (Exception ex) when (ex is ServerApiException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            AppLog.Warn("Kuryer ulash kodi yaratilmadi", ex);
            return new CourierPairCodeResponse { Error = ex is OperationCanceledException ? "Server javob bermadi." : ex.Message };
        }
        if (!result.Success) return result;
        _needsReload = true;
        await RefreshAsync(ct);
        return result;
    }

    /// <summary>
    /// Local state is cleared first, so the UI logs out even if ending the server session fails. A
    /// client ends the session in the background and only logs a failure.
    /// </summary>
    public void Logout()
    {
        var token = _sessionToken;
        _sessionToken = "";
        CurrentUser = null;
        _client?.SetSessionToken(null);
        if (string.IsNullOrEmpty(token)) return;
        if (IsServer)
        {
            _auth?.Logout(token);
            return;
        }
        var client = _client;
        if (client == null) return;
        _ = Task.Run(async () =>
        {
            try { await client.LogoutAsync(token); }
            catch (Exception ex) { AppLog.Warn("Server sessiyasi yopilmadi (muddati o'zi tugaydi)", ex); }
        });
    }

    /// <summary>
    /// Called once at startup. It writes at most one file per calendar day and skips it if today's
    /// file exists. The Telegram copy is sent only when that option is on and today's date is not
    /// already recorded.
    /// </summary>
    private void TryDailyBackup()
    {
        if (!IsServer || _repo == null) return;
        try
        {
            var dir = Path.Combine(AppPaths.BackupRoot, "Auto");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"CYLABEX_{DateTime.Today:yyyyMMdd}.db");
            if (!File.Exists(file)) _repo.BackupToFile(file);
            if (Node.TelegramBackup && Node.TelegramLastBackupDate != DateTime.Today.ToString("yyyy-MM-dd"))
            {
                // The continuation only logs the outcome; startup does not wait for the send.
                SendBackupToTelegramAsync().ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        AppLog.Error("Telegram zaxira yuborilmadi", t.Exception);
                        return;
                    }
                    var error = t.Result;
                    if (error != null) AppLog.Warn("Telegram zaxira yuborilmadi: " + error);
                }, TaskScheduler.Default);
            }
            // Retention is clamped to 7–365 files, so a setting of 3 keeps 7. Files are sorted
            // newest first by creation time, and all past that count are deleted.
            var keep = Math.Clamp(Data.Settings.BackupRetentionDays, 7, 365);
            foreach (var old in Directory.GetFiles(dir, "CYLABEX_*.db").OrderByDescending(File.GetCreationTime).Skip(keep))
            {
                try { File.Delete(old); }
                catch (IOException ex) { AppLog.Warn("Eski backup o'chirilmadi: " + old, ex); }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Kunlik avtomatik backup yaratilmadi", ex);
            LastError = "Avtomatik backup yaratilmadi: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a multi-line text report. On a server it includes the database check and the API key
    /// in full, for setting up clients; on a client it pings the server, blocking until the ping
    /// returns.
    /// </summary>
    public string RunDiagnostics()
    {
        var lines = new List<string>
        {
            "CYLABEX TIZIM DIAGNOSTIKASI",
            $"Vaqt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}",
            "Versiya: " + LicenseService.AppVersion,
            "Rejim: " + StatusLabel
        };
        if (IsServer && _repo != null)
        {
            var integrity = _repo.CheckIntegrity();
            lines.Add("SQLite: " + (string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase) ? "OK" : "XATO: " + integrity));
            lines.Add("Baza: " + _repo.DatabasePath);
            lines.Add("CLIENT uchun API kalit: " + Node.ApiKey);
        }
        else
        {
            try
            {
                var reachable = _client?.PingAsync().GetAwaiter().GetResult() ?? false;
                lines.Add("Server aloqa: " + (reachable ? "OK" : "YO'Q"));
            }
            catch (Exception ex)
            {
                lines.Add("Server aloqa: XATO — " + ex.Message);
            }
            lines.Add("API kalit: " + (string.IsNullOrWhiteSpace(Node.ApiKey) ? "KIRITILMAGAN" : "kiritilgan"));
        }
        lines.Add("Kassa printeri: " + (string.IsNullOrWhiteSpace(Data.Settings.CashierPrinter) ? "SOZLANMAGAN" : Data.Settings.CashierPrinter));
        lines.Add("Oshxona printeri: " + (string.IsNullOrWhiteSpace(Data.Settings.KitchenPrinter) ? "SOZLANMAGAN" : Data.Settings.KitchenPrinter));
        lines.Add("Bar printeri: " + (string.IsNullOrWhiteSpace(Data.Settings.BarPrinter) ? "SOZLANMAGAN" : Data.Settings.BarPrinter));
        lines.Add("Stok tizimi: " + (Data.Settings.StockSystemEnabled ? "YOQILGAN" : "O'CHIRILGAN"));
        lines.Add("Smena: " + (Data.Shift.IsOpen ? $"#{Data.Shift.Number} OCHIQ" : "YOPIQ"));
        lines.Add($"Ochiq stollar: {Data.Tables.Count(x => x.IsOpen)}");
        // A delivery counts as active unless its status matches one of the two closing statuses,
        // without regard to case.
        lines.Add($"Faol Saboy/Dastavka: {Data.Deliveries.Count(x => !string.Equals(x.Status, "To'landi", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Status, "Yopildi", StringComparison.OrdinalIgnoreCase))}");
        lines.Add($"Revision: {Data.Revision} • DataVersion: {Data.DataVersion}");
        var license = LicenseService.LoadCached();
        lines.Add($"Litsenziya: {(LicenseService.IsUsableOffline(license) ? "OK" : "FAOL EMAS")} • {license.Restaurant} • {LicensePlans.Get(license.Plan).Name} • CLIENT: {_apiServer?.ActiveClientCount ?? 0}/{LicenseGate.MaxClients}");
        lines.Add("Log papka: " + AppLog.Directory);
        if (!string.IsNullOrWhiteSpace(LastError)) lines.Add("Oxirgi xato: " + LastError);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Manual backups go to BackupRoot itself with a per-second stamp, outside the Auto folder
    /// whose files TryDailyBackup prunes.
    /// </summary>
    public string CreateBackup()
    {
        if (!IsServer || _repo == null)
            throw new InvalidOperationException("Backup faqat SERVER kompyuterida yaratiladi.");
        var dir = AppPaths.BackupRoot;
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"CYLABEX_{DateTime.Now:yyyyMMdd_HHmmss}.db");
        _repo.BackupToFile(file);
        return file;
    }

    /// <summary>
    /// The restored state becomes Data and is then written back into the live database, so it
    /// replaces the current state there as well.
    /// </summary>
    public void RestoreBackup(string file)
    {
        if (!IsServer || _repo == null)
            throw new InvalidOperationException("Restore faqat SERVER kompyuterida ishlaydi.");
        SetData(_repo.RestoreFromFile(file));
        _repo.Save(Data, true);
        LastError = "";
        RaiseDataReplaced();
    }

    /// <summary>
    /// Starting data for an empty install: three users with hashed starting PINs that must be
    /// changed at first login, one hall with 24 tables, the default roles, a sample menu where only
    /// the drink item goes to the Bar printer group, and a 5 percent service charge.
    /// </summary>
    private static AppData Seed()
    {
        var data = new AppData { DataVersion = CurrentDataVersion };
        data.Users.AddRange(new[]
        {
            new PosUser { Id = 1, Name = "Ofitsiant", PinHash = PinHasher.Hash("1661"), MustChangePin = true, Role = UserRole.Waiter, RoleName = "Ofitsiant" },
            new PosUser { Id = 2, Name = "Kassir", PinHash = PinHasher.Hash("1111"), MustChangePin = true, Role = UserRole.Cashier, RoleName = "Kassir" },
            new PosUser { Id = 3, Name = "Admin", PinHash = PinHasher.Hash("9999"), MustChangePin = true, Role = UserRole.Admin, RoleName = "Admin" }
        });
        data.Halls.Add(new HallDefinition { Id = 1, Name = "Asosiy zal", Active = true });
        for (var i = 1; i <= 24; i++)
            data.TableDefinitions.Add(new TableDefinition { Id = i, Number = i, Name = $"Stol {i}", HallId = 1, Active = true });
        data.Roles.AddRange(DataMigrator.DefaultRoles());
        data.Menu.AddRange(new[]
        {
            new MenuItem { Id = 1, Category = "Salatlar", Name = "Olivye salat", Price = 18000m },
            new MenuItem { Id = 2, Category = "Salatlar", Name = "Grecheskiy salat", Price = 20000m },
            new MenuItem { Id = 3, Category = "Birinchi taomlar", Name = "Sho'rva", Price = 15000m },
            new MenuItem { Id = 4, Category = "Ikkinchi taomlar", Name = "Manti", Price = 20000m },
            new MenuItem { Id = 5, Category = "Ikkinchi taomlar", Name = "Somsa", Price = 8000m },
            new MenuItem { Id = 6, Category = "Ichimliklar", Name = "Kompot", Price = 8000m, PrinterGroup = "Bar" },
            new MenuItem { Id = 7, Category = "Desertlar", Name = "Chizkeyk", Price = 26000m },
            new MenuItem { Id = 8, Category = "Desertlar", Name = "Medovik", Price = 22000m },
            new MenuItem { Id = 9, Category = "Fast food", Name = "Lavash", Price = 40000m }
        });
        data.Settings.ServicePercent = 5m;
        return data;
    }
}

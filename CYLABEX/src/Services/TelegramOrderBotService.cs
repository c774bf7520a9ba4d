using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Telegram buyurtma boti (faqat SERVER): getUpdates → OrderBotEngine → javoblar; Mini App
/// buyurtmalari (MiniAppOrderSync); tasdiqlangan buyurtma Saboy/Dastavka ro'yxatiga tushadi va
/// mijozga holati o'zgarganda xabar boradi. Suhbatlar sessiya faylida saqlanadi.
/// </summary>
public sealed class TelegramOrderBotService : IOrderBotBackend
{
    /// <summary>Sessions idle longer than this are dropped (cart and checkout with them).</summary>
    public static readonly TimeSpan SessionMaxAge = TimeSpan.FromDays(3);
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ErrorDelay = TimeSpan.FromSeconds(10);
    private const string BotUser = "Telegram bot";

    private readonly SqliteStateRepository _repo;
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    private readonly string _sessionFile;
    private readonly Dictionary<long, BotSession> _sessions;
    /// <summary>Last stage each bot order was told at (order id → OrderBotStatus stage).</summary>
    private readonly Dictionary<int, int> _stages;
    private readonly OrderBotEngine _engine;
    private readonly MiniAppOrderSync _miniApp;
    private readonly HttpClient _http;
    private TelegramBotApi? _api;
    private string _apiBase = "";
    private Task? _loop;

    /// <summary>Long-poll wait of one getUpdates call; also how often order stages are checked.</summary>
    internal int PollTimeoutSeconds { get; set; } = 10;

    public string Status { get; private set; } = "Ishga tushmagan";

    /// <summary>A new order is saved; AppStore prints its kitchen ticket.</summary>
    public event Action<DeliveryOrder, AppData>? OrderPlaced;

    public TelegramOrderBotService(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode, string sessionFile)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
        _sessionFile = sessionFile;
        var state = LoadState(sessionFile);
        _sessions = state.Sessions ?? new();
        _stages = state.Stages ?? new();
        _engine = new OrderBotEngine(this, _sessions);
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(PollTimeoutSeconds + 30) };
        _miniApp = new MiniAppOrderSync(this, (token, o, ct) => Api().SendAsync(token, o, ct), saveNode);
    }

    public void Start() => _loop ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        while (true)
        {
            var delay = IdleDelay;
            try
            {
                if (await RunOnceAsync(default).ConfigureAwait(false)) delay = TimeSpan.Zero;
            }
            catch (TelegramSendException ex)
            {
                Status = "Xato: " + ex.Message;
                delay = ex.RetryAfterSeconds is int s ? TimeSpan.FromSeconds(s) : ErrorDelay;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Buyurtma boti: xato", ex);
                Status = "Xato: " + ex.Message;
                delay = ErrorDelay;
            }
            if (delay > TimeSpan.Zero) await Task.Delay(delay).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One round: tells customers about changed order stages, takes Mini App orders, then waits
    /// for updates (long poll) and answers them. False when the bot is off or can't run.
    /// </summary>
    internal async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var node = _node();
        if (!node.OrderBotEnabled) { Status = "O'chirilgan"; return false; }
        if (!LicenseGate.Allows(PlanFeature.TelegramOrders))
        {
            Status = LicensePlans.UpgradeMessage(PlanFeature.TelegramOrders, LicenseGate.Plan);
            return false;
        }
        var token = TelegramSecrets.Unprotect(node.OrderBotTokenProtected);
        if (!TelegramSecrets.IsValidToken(token))
        {
            Status = "Bot tokeni yo'q yoki bu kompyuterda ochilmadi — tokenni qayta kiriting";
            return false;
        }
        var api = Api();
        await NotifyStagesAsync(api, token, ct).ConfigureAwait(false);
        try { await _miniApp.PollAsync(node, token, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            AppLog.Warn("Mini App buyurtmalari olinmadi", ex);
        }

        var updates = await api.GetUpdatesAsync(token, node.OrderBotUpdateOffset, PollTimeoutSeconds, ct).ConfigureAwait(false);
        foreach (var u in updates)
        {
            // Anything but a message or a button press only moves the offset.
            if (u.ChatId == 0) continue;
            foreach (var o in _engine.Handle(u))
                await SendAsync(api, token, o, ct).ConfigureAwait(false);
        }
        if (updates.Count > 0)
        {
            node.OrderBotUpdateOffset = updates.Max(u => u.UpdateId) + 1;
            _saveNode();
            _engine.PruneSessions(SessionMaxAge);
            SaveState();
        }
        Status = $"Ishlayapti • {DateTime.Now:HH:mm:ss}";
        return true;
    }

    private TelegramBotApi Api()
    {
        var baseUrl = _node().TelegramApiBaseUrl;
        if (_api is null || _apiBase != baseUrl)
        {
            _api = new TelegramBotApi(_http, baseUrl);
            _apiBase = baseUrl;
        }
        return _api;
    }

    private static async Task SendAsync(TelegramBotApi api, string token, BotOutgoing o, CancellationToken ct)
    {
        // One refused message (blocked bot, an edit of an unchanged text) does not stop the rest.
        try { await api.SendAsync(token, o, ct).ConfigureAwait(false); }
        catch (TelegramSendException ex) { AppLog.Warn($"Buyurtma boti: {o.GetType().Name} yuborilmadi — {ex.Message}"); }
    }

    /// <summary>
    /// Tells each bot customer once when the till or the courier moves their order to a new stage.
    /// An order seen for the first time is only noted.
    /// </summary>
    private async Task NotifyStagesAsync(TelegramBotApi api, string token, CancellationToken ct)
    {
        var data = _repo.Load();
        if (data is null) return;
        var changed = false;
        var live = new HashSet<int>();
        foreach (var d in data.Deliveries.Where(d => d.TelegramChatId != 0))
        {
            live.Add(d.Id);
            var stage = OrderBotStatus.Stage(d);
            if (!_stages.TryGetValue(d.Id, out var old)) { _stages[d.Id] = stage; changed = true; continue; }
            if (old == stage) continue;
            var text = OrderBotStatus.Message(d, old, stage, data.Settings.ReceiptPhone);
            if (text is not null)
            {
                try { await api.SendAsync(token, new BotSendText(d.TelegramChatId, text), ct).ConfigureAwait(false); }
                catch (TelegramSendException ex) when (ex.RetryAfterSeconds is null)
                {
                    AppLog.Warn($"Buyurtma #{d.Id}: mijozga holat xabari yuborilmadi — {ex.Message}");
                }
            }
            // Backward moves stay at the stage reached, so going forward again is not told twice.
            if (text is not null || stage > old) { _stages[d.Id] = stage; changed = true; }
        }
        foreach (var gone in _stages.Keys.Where(id => !live.Contains(id)).ToList()) { _stages.Remove(gone); changed = true; }
        if (changed) SaveState();
    }

    public AppData Load() => _repo.Load();

    /// <summary>
    /// Confirmed session → a delivery order, checked again against the stored data and saved in one
    /// step with the customer and the stock.
    /// </summary>
    public PlaceOrderResult PlaceOrder(BotSession session, DateTime now)
    {
        DeliveryOrder? order = null;
        string? error = null;
        AppData? saved = null;
        try
        {
            // A save that lost a race with another writer is tried again on the fresh data.
            for (int attempt = 0; attempt < 3 && saved is null && error is null; attempt++)
                saved = _repo.Update(data =>
                {
                    error = Check(data, session);
                    if (error is not null) return false;
                    order = BuildOrder(data, session, now);
                    CustomerBook.Remember(data, order.Phone, order.Customer, session.Address, now);
                    foreach (var line in order.Lines)
                    {
                        var menu = data.Menu.First(m => m.Id == line.MenuItemId);
                        StockOps.ApplyMenuDelta(data, menu, -line.Qty, "Dastavka #" + order.Id + " buyurtmasi", BotUser);
                        StockOps.ApplyRecipe(data, menu, -line.Qty, "Retsept / " + menu.Name, BotUser);
                    }
                    data.Deliveries.Add(order);
                    return true;
                });
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            AppLog.Error("Telegram buyurtmasi saqlanmadi", ex);
            return new PlaceOrderResult { Error = "Texnik nosozlik, keyinroq urinib ko'ring." };
        }
        if (saved is null || order is null)
            return new PlaceOrderResult { Error = error ?? "Buyurtmani saqlab bo'lmadi, qaytadan urinib ko'ring." };
        _stages[order.Id] = OrderBotStatus.New;
        SaveState();
        AppLog.Info($"Telegram buyurtmasi qabul qilindi: #{order.Id} (chat {session.ChatId})");
        OrderPlaced?.Invoke(order, saved);
        return new PlaceOrderResult { OrderId = order.Id, Total = OrderMath.Payable(order) };
    }

    /// <summary>The engine's checks again, on the data the order is saved into; null when all pass.</summary>
    private static string? Check(AppData data, BotSession s)
    {
        if (s.Cart.Count(kv => kv.Value > 0) == 0) return "Savat bo'sh.";
        foreach (var (id, qty) in s.Cart.Where(kv => kv.Value > 0))
        {
            var item = data.Menu.FirstOrDefault(m => m.Id == id);
            if (item is null || !OrderBotCatalog.IsListed(item))
                return "Savatdagi taom menyuda yo'q. Savatni yangilang.";
            int max = OrderBotCatalog.MaxQty(data, item);
            if (max == 0) return $"«{item.Name}» tugagan. Savatni yangilang.";
            if (qty > max) return $"«{item.Name}» ko'pi bilan {max} ta qolgan. Savatni yangilang.";
        }
        if (!OrderBotCatalog.AcceptsOrders(data)) return "Hozir buyurtma qabul qilinmayapti.";
        int active = OrderBotEngine.ActiveOrders(data, s);
        if (active >= OrderBotEngine.MaxActiveOrdersPerChat)
            return $"Sizda {active} ta faol buyurtma bor. Ular yetkazilgach yangisini bering.";
        if ((s.Name ?? "").Trim().Length < OrderBotEngine.MinNameLength) return "Ism ko'rsatilmagan.";
        if (CustomerBook.NormalizePhone(s.Phone).Length < 9) return "Telefon raqam noto'g'ri.";
        if (s.Latitude is null && (s.Address ?? "").Trim().Length < OrderBotEngine.MinAddressLength)
            return "Manzil ko'rsatilmagan.";
        if (s.Payment is not (OrderBotUi.Cash or OrderBotUi.Card)) return "To'lov turi tanlanmagan.";
        return null;
    }

    /// <summary>A delivery as the till makes it: menu prices, the default fee, status "Yangi".</summary>
    private static DeliveryOrder BuildOrder(AppData data, BotSession s, DateTime now)
    {
        var id = data.Deliveries.Count == 0 ? 1 : data.Deliveries.Max(x => x.Id) + 1;
        // A shared location becomes a map link (with the landmark) so the courier can open it.
        var address = s.Latitude is double lat && s.Longitude is double lon
            ? (string.IsNullOrWhiteSpace(s.Landmark) ? "" : s.Landmark.Trim() + " — ") + OrderBotUi.MapLink(lat, lon)
            : s.Address.Trim();
        var note = "Telegram · To'lov: " + s.Payment + (string.IsNullOrWhiteSpace(s.Comment) ? "" : " · " + s.Comment.Trim());
        return new DeliveryOrder
        {
            Id = id,
            Type = "Dastavka",
            Customer = s.Name.Trim(),
            Phone = CustomerBook.NormalizePhone(s.Phone),
            Address = address,
            Note = note,
            DeliveryFee = Math.Max(0m, data.Settings.DefaultDeliveryFee),
            CreatedAt = now,
            Status = "Yangi",
            TelegramChatId = s.ChatId,
            Lines = OrderBotCatalog.CartLines(data, s).Select(l => new OrderLine
            {
                MenuItemId = l.Item.Id, Name = l.Item.Name, Price = l.Item.Price, Qty = l.Qty,
                KitchenStatus = "YANGI", StockAppliedQty = l.Qty
            }).ToList()
        };
    }

    private sealed class State
    {
        public Dictionary<long, BotSession>? Sessions { get; set; }
        public Dictionary<int, int>? Stages { get; set; }
    }

    private static State LoadState(string file)
    {
        try
        {
            if (File.Exists(file)) return JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Buyurtma boti sessiyalari o'qilmadi — yangidan boshlanadi", ex);
        }
        return new State();
    }

    private void SaveState()
    {
        try
        {
            // Written beside and moved over, so a crash never leaves half a file.
            var tmp = _sessionFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new State { Sessions = _sessions, Stages = _stages }));
            File.Move(tmp, _sessionFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Buyurtma boti sessiyalari saqlanmadi", ex);
        }
    }
}

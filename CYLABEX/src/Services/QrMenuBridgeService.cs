/*
 * Keeps the QR menu website in step with the till's database from a background loop. Start
 * launches LoopAsync, which runs TickAsync each round and then waits on the wake semaphore for the
 * pacer's delay; RequestResync sets a flag and releases the semaphore to cut that wait short. Each
 * round checks licence, settings and URL, registers with a new secret when needed, pushes the menu
 * only when its JSON changed, pulls guest events after QrLastEventId and stores them in one
 * repository update, then pushes settings and images. Failures end up in Status rather than
 * escaping the loop; a 401 sets _rejected so the next resync makes a new secret.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// QR menyu sayti bilan ko'prik (faqat SERVER): menyu, stollar, sozlamalar va rasmlarni saytga
/// yuboradi, mehmonlarning stol buyurtmalari va chaqiruvlarini bazaga oladi.
/// </summary>
public sealed class QrMenuBridgeService : IDisposable
{
    private readonly SqliteStateRepository _repo;
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    private readonly Func<QrKitchenTicket, Task> _printKitchenTicket;
    private readonly HttpClient _http;
    /// <summary>
    /// Gives the wait after each round from whether that round applied new events.
    /// </summary>
    private readonly PollPacer _pacer = new();
    /// <summary>
    /// Maximum count 1, so several RequestResync calls before the loop waits collapse into a single
    /// early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Replaced by a fresh instance on resync and after registration, so nothing the old one held
    /// carries over to the new round.
    /// </summary>
    private MiniAppImageSync _images;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Menu JSON last sent successfully; null forces the next round to send the menu again.
    /// </summary>
    private string? _pushedMenu;
    /// <summary>
    /// Set by RequestResync from any thread and read and cleared by the loop's thread, hence
    /// volatile.
    /// </summary>
    private volatile bool _resync;
    /// <summary>
    /// Cleared by any round that completes; read at resync time to decide whether the secret is
    /// replaced.
    /// </summary>
    private bool _rejected; // so'nggi javob 401 edi

    public string Status { get; private set; } = "O'chirilgan";

    public QrMenuBridgeService(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode,
                               Func<QrKitchenTicket, Task> printKitchenTicket, HttpClient? http = null)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
        _printKitchenTicket = printKitchenTicket;
        // An injected client is used as given; only the default one gets the 30 second timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _images = new MiniAppImageSync(_http);
    }

    /// <summary>Sayt manzilining asosi, "/" bilan tugaydi; bo'sh yoki http(s) bo'lmasa null.</summary>
    public static string? NormalizeUrl(string? url)
    {
        var text = (url ?? "").Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        // Query and fragment are dropped; callers append "tg.php" or "api/..." to the folder.
        var baseUrl = uri.GetLeftPart(UriPartial.Path);
        return baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
    }

    public void Start()
    {
        // A second Start is a no-op while the loop runs; after Dispose clears _cts it may start
        // again.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Fire-and-forget: TickAsync catches its own errors, so the loop only ends on
        // cancellation.
        _ = Task.Run(() => LoopAsync(ct), ct);
    }

    /// <summary>Keyingi aylanishda hammasi qayta yuboriladi (sir rad etilgan bo'lsa — qayta ro'yxatdan o'tiladi).</summary>
    public void RequestResync()
    {
        _resync = true;
        // The semaphore is already full when a wake-up is pending; that extra release is dropped.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var activity = await TickAsync(ct).ConfigureAwait(false);
            // The wait ends early on RequestResync; cancellation during the wait leaves the loop.
            try { await _wake.WaitAsync(_pacer.NextDelay(activity), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir aylanish; yangi hodisa olingan bo'lsa true. Xato Status'ga yoziladi.</summary>
    internal async Task<bool> TickAsync(CancellationToken ct = default)
    {
        try
        {
            var activity = await SyncAsync(ct).ConfigureAwait(false);
            // Any completed round clears the rejection, so a later resync keeps the current
            // secret.
            _rejected = false;
            return activity;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (QrMenuApiException ex) when (ex.IsUnauthorized)
        {
            // The secret is not replaced here; only RequestResync while _rejected is set makes a
            // new one.
            _rejected = true;
            Status = "Sayt restoranni tanimadi (sir mos emas) — «Qayta ulash» tugmasini bosing";
            AppLog.Warn("QR menyu: " + ex.Message);
        }
        catch (Exception ex)
        {
            // An HttpClient timeout is an OperationCanceledException not tied to ct, so it lands
            // here as "Ulanmagan".
            Status = ex is QrMenuApiException { IsLicenseRequired: true }
                ? "Sayt litsenziya talab qilmoqda" : $"Ulanmagan: {ex.Message}";
            AppLog.Warn("QR menyu sinxronizatsiyasi xatosi", ex);
        }
        return false;
    }

    private async Task<bool> SyncAsync(CancellationToken ct)
    {
        // Checked every round, so a licence change takes effect without restarting the loop.
        if (!LicenseGate.Allows(PlanFeature.QrMenu)) { Status = "Tarifda yo'q (Pro tarifidan)"; return false; }
        var data = _repo.Load();
        if (data == null || !data.Settings.QrMenuEnabled) { Status = "O'chirilgan"; return false; }
        var baseUrl = NormalizeUrl(data.Settings.QrMenuUrl);
        if (baseUrl == null) { Status = "Sozlanmagan: sayt manzili (http/https) kiritilmagan"; return false; }

        // The flag is read and cleared before any network call; a failure later in the round does
        // not set it again.
        var resync = _resync;
        _resync = false;
        if (resync)
        {
            _pushedMenu = null;
            _images = new MiniAppImageSync(_http);
        }
        var node = _node();
        // A rejected secret is only replaced when the user asks to reconnect; a new secret registers anew.
        var newSecret = (resync && _rejected) || string.IsNullOrWhiteSpace(node.QrMenuSecret);
        // 32 random bytes give 64 lowercase hex characters, saved through _saveNode before
        // registration is tried.
        if (newSecret)
        {
            node.QrMenuSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _saveNode();
        }
        // Registration also runs with an existing secret when the restaurant code is empty.
        if (newSecret || string.IsNullOrWhiteSpace(data.Settings.QrMenuRestaurantCode))
            data = await RegisterAsync(baseUrl, node.QrMenuSecret, data, ct).ConfigureAwait(false);
        var ep = MiniAppSite.Get(data.Settings, node.QrMenuSecret)!;

        // 1) Menyu va stollar: o'zgarganda yoki qayta ulashda.
        var menu = JsonSerializer.Serialize(MenuPayload(data));
        // Plain string comparison of the serialized payload, so any change in names, prices, stop
        // flags or tables triggers a push; _pushedMenu is set only after the send succeeds, so a
        // failed send retries next round.
        if (menu != _pushedMenu)
        {
            await SendAsync(HttpMethod.Post, ep, "api/pos_menu.php", menu, ct).ConfigureAwait(false);
            _pushedMenu = menu;
        }

        // 2) Mehmon hodisalari.
        var json = await SendAsync(HttpMethod.Get, ep, $"api/pos_events.php?after={data.QrLastEventId}", null, ct).ConfigureAwait(false);
        // Events are stored before settings and images are pushed; if those pushes fail,
        // QrLastEventId has already moved on, so the events are not applied again.
        var applied = await ApplyEventsAsync(ParseEvents(json)).ConfigureAwait(false);

        // 3) Sozlamalar va rasmlar.
        if (!await _images.PushSettingsAsync(data, node.QrMenuSecret, ct).ConfigureAwait(false)
            || !await _images.PushImagesAsync(data, node.QrMenuSecret, ct).ConfigureAwait(false))
            throw new QrMenuApiException("Sayt sirni rad etdi", HttpStatusCode.Unauthorized);

        Status = $"Ulangan • restoran kodi: {data.Settings.QrMenuRestaurantCode} • {DateTime.Now:HH:mm:ss}";
        // Only applied events count as activity for the pacer; menu or image pushes do not.
        return applied;
    }

    private async Task<AppData> RegisterAsync(string baseUrl, string secret, AppData data, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { name = data.Settings.RestaurantName });
        // The endpoint carries an empty restaurant code here, since the site has not given one
        // yet.
        var json = await SendAsync(HttpMethod.Post, new MiniAppSite.Endpoint(baseUrl, "", secret), "api/pos_register.php", body, ct).ConfigureAwait(false);
        // A reply that is not JSON throws here and is reported by TickAsync's general catch.
        using var doc = JsonDocument.Parse(json);
        var code = doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()?.Trim() : null;
        if (string.IsNullOrEmpty(code)) throw new QrMenuApiException("Sayt restoran kodini bermadi");
        // A new restaurant on the site numbers its events and mini-app orders from the start again.
        var stored = _repo.Update(d =>
        {
            d.Settings.QrMenuRestaurantCode = code;
            d.QrLastEventId = 0;
            return true;
        }) ?? throw new QrMenuApiException("Restoran kodi saqlanmadi");
        _node().OrderBotSiteLastId = 0;
        _saveNode();
        // Forces the menu and images to be sent again to the newly registered restaurant.
        _pushedMenu = null;
        _images = new MiniAppImageSync(_http);
        // The caller continues the round with this stored copy, which holds the new code.
        return stored;
    }

    private async Task<string> SendAsync(HttpMethod method, MiniAppSite.Endpoint ep, string path, string? json, CancellationToken ct)
    {
        string? body;
        // The HTTP status code is kept so TickAsync can recognise a 401 by IsUnauthorized.
        try { body = await MiniAppSite.SendAsync(_http, method, ep, path, json, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new QrMenuApiException(ex.Message, ex.StatusCode, ex); }
        // A null body from MiniAppSite.SendAsync is treated the same as a rejected secret.
        return body ?? throw new QrMenuApiException("Sayt sirni rad etdi", HttpStatusCode.Unauthorized);
    }

    /// <summary>Saytga boradigan menyu: faol kategoriyalar, narxli (vaznsiz) taomlar, to'xtatilganlari belgisi bilan; QR tokenli stollar.</summary>
    internal static object MenuPayload(AppData data)
    {
        // Items sold by weight or with no price never reach the site.
        var items = data.Menu.Where(m => !m.SoldByWeight && m.Price > 0).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cats = new List<object>();
        foreach (var c in data.Categories.Where(c => c.Active).OrderBy(c => c.Priority).ThenBy(c => c.Name))
        {
            // Category names repeated (ignoring case and outer spaces) are listed once, under the
            // first by Priority then Name; categories with no items are left out.
            if (!seen.Add(c.Name.Trim())) continue;
            var list = items.Where(m => string.Equals(m.Category.Trim(), c.Name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (list.Count > 0) cats.Add(new { id = c.Id, name = c.Name.Trim(), items = list.Select(m => Item(data, m)).ToList() });
        }
        // Items of an unknown category go under "Boshqa", as in the order bot.
        var known = data.Categories.Select(c => c.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // known holds inactive categories too, so items in an inactive category are sent under no
        // category at all.
        var other = items.Where(m => !known.Contains(m.Category.Trim())).ToList();
        if (other.Count > 0)
            cats.Add(new { id = OrderBotCatalog.OtherCategoryId, name = OrderBotCatalog.OtherCategoryName, items = other.Select(m => Item(data, m)).ToList() });
        // Inactive tables and tables without a token are not sent, so their QR codes lead to no
        // table on the site.
        var tables = data.TableDefinitions.Where(t => t.Active && !string.IsNullOrWhiteSpace(t.QrToken))
            .OrderBy(t => t.Number).Select(t => new { no = t.Number, name = t.Name, token = t.QrToken }).ToList();
        return new { name = data.Settings.RestaurantName, categories = cats, tables };
    }

    private static object Item(AppData data, MenuItem m) => new
    {
        id = m.Id, name = m.Name, price = m.Price,
        stop = !m.Active || OrderBotCatalog.IsOutOfStock(data, m),
    };

    internal sealed record GuestEvent(long Id, string Type, string Token, List<(int MenuItemId, int Qty)> Items);

    /// <summary>Saytning <c>events</c> ro'yxati; id'siz yozuvlar tashlanadi.</summary>
    private static List<GuestEvent> ParseEvents(string json)
    {
        var result = new List<GuestEvent>();
        using var doc = JsonDocument.Parse(json);
        // A reply without an events array yields no events, so the round reports no activity.
        if (!doc.RootElement.TryGetProperty("events", out var arr) || arr.ValueKind != JsonValueKind.Array) return result;
        foreach (var e in arr.EnumerateArray())
        {
            if (!e.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id)) continue;
            var items = new List<(int, int)>();
            if (e.TryGetProperty("items", out var rows) && rows.ValueKind == JsonValueKind.Array)
                foreach (var r in rows.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.Array && r.GetArrayLength() == 2 && r[0].TryGetInt32(out var mid) && r[1].TryGetInt32(out var qty))
                        items.Add((mid, qty));
            // A missing type or token becomes "", and an empty token matches no table in Apply.
            result.Add(new GuestEvent(id, Str(e, "type"), Str(e, "token"), items));
        }
        return result;

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private async Task<bool> ApplyEventsAsync(List<GuestEvent> events)
    {
        if (events.Count == 0) return false;
        var tickets = new List<QrKitchenTicket>();
        // One atomic update: the data and QrLastEventId are saved together, so an event is never
        // applied twice and never lost.
        var stored = _repo.Update(d =>
        {
            // Starts empty on every run of the delegate, so tickets never hold lines from an
            // earlier run.
            tickets.Clear();
            var changed = false;
            foreach (var e in events.OrderBy(e => e.Id))
            {
                // Example: with QrLastEventId 7 and events 6, 8, 9, only 8 and 9 are applied and
                // the stored id becomes 9.
                if (e.Id <= d.QrLastEventId) continue;
                if (Apply(d, e) is { } ticket) tickets.Add(ticket);
                // Advances even when Apply returns null (unknown token or other type), so such
                // events are not fetched again.
                d.QrLastEventId = e.Id;
                changed = true;
            }
            return changed;
        });
        // A null result prints nothing and reports no activity.
        if (stored == null) return false;
        foreach (var ticket in tickets)
        {
            // Printing follows the save; a failed ticket is logged and not retried, while the
            // order stays stored.
            try { await _printKitchenTicket(ticket).ConfigureAwait(false); }
            catch (Exception ex) { AppLog.Warn($"QR buyurtma cheki chiqmadi (stol {ticket.TableNo})", ex); }
        }
        return true;
    }

    /// <summary>Bitta hodisani bazaga qo'llaydi; stol buyurtmasi bo'lsa oshxona cheki qaytadi.</summary>
    internal static QrKitchenTicket? Apply(AppData d, GuestEvent e)
    {
        // The token names the table; a token replaced by "Yangi tokenlar" no longer matches.
        var table = d.TableDefinitions.FirstOrDefault(t => t.Active && t.QrToken.Length > 0 && t.QrToken == e.Token);
        if (table == null)
        {
            AppLog.Warn($"QR menyu: hodisa #{e.Id} noma'lum stol tokeni bilan — o'tkazib yuborildi");
            return null;
        }
        // Calls are numbered max + 1 over existing calls, starting at 1 when there are none.
        if (e.Type is "waiter" or "bill")
        {
            // Numbered in the till, not by the site: a site registered anew numbers its events from 1 again.
            d.QrCalls.Add(new QrCall
            {
                Id = d.QrCalls.Count == 0 ? 1 : d.QrCalls.Max(c => c.Id) + 1, TableNo = table.Number, Type = e.Type, Time = DateTime.Now,
                Text = e.Type == "bill" ? "Hisob so'raldi" : "Ofitsiant chaqirildi",
            });
            return null;
        }
        // Any other event type changes nothing but still counts as handled by the caller.
        if (e.Type != "order") return null;

        var lines = new List<OrderLine>();
        foreach (var (id, qty) in e.Items)
        {
            var m = d.Menu.FirstOrDefault(x => x.Id == id);
            // Only what the guest could order: priced, not by weight, not on stop, 1..50 pieces.
            if (m == null || !OrderBotCatalog.IsListed(m) || OrderBotCatalog.IsOutOfStock(d, m) || qty is < 1 or > 50) continue;
            lines.Add(new OrderLine { MenuItemId = m.Id, Name = m.Name, Price = m.Price, Qty = qty, KitchenStatus = "YANGI", StockAppliedQty = qty });
            // Stock and recipe ingredients are taken per accepted line, before the table's order
            // is found.
            StockOps.ApplyMenuDelta(d, m, -qty, $"Stol {table.Number} QR buyurtmasi", "QR");
            StockOps.ApplyRecipe(d, m, -qty, "Retsept / " + m.Name, "QR");
        }
        if (lines.Count == 0)
        {
            AppLog.Warn($"QR menyu: hodisa #{e.Id} (stol {table.Number}) — menyuda mos taom yo'q");
            return null;
        }
        // An open order on the table is extended; otherwise a new one is opened under waiter "QR".
        var order = d.Tables.FirstOrDefault(t => t.IsOpen && t.TableNo == table.Number);
        if (order == null)
        {
            order = new TableOrder { TableNo = table.Number, Waiter = "QR", OpenedAt = DateTime.Now, IsOpen = true };
            d.Tables.Add(order);
        }
        // One line per dish, as the order page keeps them; stock was already taken for the added pieces.
        foreach (var l in lines)
        {
            // Lines by weight are never merged. Example: items [[5,2],[5,1]] give the ticket two
            // lines but the order one line with Qty 3.
            var same = order.Lines.FirstOrDefault(x => x.MenuItemId == l.MenuItemId && !x.ByWeight);
            if (same == null) { order.Lines.Add(new OrderLine { MenuItemId = l.MenuItemId, Name = l.Name, Price = l.Price, Qty = l.Qty, KitchenStatus = "YANGI", StockAppliedQty = l.Qty }); continue; }
            same.Qty += l.Qty;
            same.StockAppliedQty += l.Qty;
            // Resetting the status shows the whole merged line as new to the kitchen.
            same.KitchenStatus = "YANGI";
        }
        // The ticket lists only this event's pieces, not the whole table order.
        return new QrKitchenTicket { TableNo = table.Number, Lines = lines };
    }

    public void Dispose()
    {
        // Cancels the loop at its next wait or cancellation check; clearing _cts lets Start run
        // again.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}

/*
 * Runs a background polling loop that keeps this restaurant in step with a courier bridge server
 * while the delivery plan feature and the bridge setting are both on. Start launches LoopAsync on
 * the thread pool. Each pass calls TickAsync, then waits five seconds, or thirty after an error,
 * until Dispose cancels the token. A tick registers the restaurant when the URL or license changes
 * or no restaurant code is stored. It then pulls events newer than the node's event cursor,
 * applies them through the repository, and pushes a snapshot when the snapshot changed or a minute
 * has passed.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CYLABEX.Courier.Core;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Restoran ilovasi ichidagi kuryer ko'prigi haydovchisi.
/// Ilovaning o'zi ichida ishlaydi: sozlangan bo'lsa, har ~5 soniyada kuryer roʻyxatini tortadi,
/// zakaz hodisalarini (assign/cancel) bazaga qaytaradi va restoran roʻyxatini yuboradi.
/// </summary>
public sealed class CourierBridgeService : IDisposable
{
    private readonly SqliteStateRepository _repo;
    /// <summary>
    /// Node settings returned here are mutated in place (secret, event cursor) and persisted by
    /// calling _saveNode.
    /// </summary>
    private readonly Func<NodeSettings> _node;
    private readonly Action _saveNode;
    private readonly Func<string> _licenseKey;
    private readonly HttpClient _http;
    private readonly Func<DateTime> _utcNow;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Serialized JSON of the last snapshot sent, compared with each new one to skip unchanged
    /// syncs; set to null on registration to force a resend.
    /// </summary>
    private string? _lastSnapshot;
    private DateTime _lastSyncUtc;
    private string _registeredFor = ""; // ulangan URL|litsenziya — almashsa, qayta ro'yxatga
    public string Status { get; private set; } = "O'chirilgan";

    public CourierBridgeService(SqliteStateRepository repo, Func<NodeSettings> node, Action saveNode,
                                Func<string> licenseKey, HttpClient? http = null,
                                Func<DateTime>? utcNow = null)
    {
        _repo = repo;
        _node = node;
        _saveNode = saveNode;
        _licenseKey = licenseKey;
        // When no client is supplied, a 15-second timeout bounds each bridge request.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>So'nggi muvaffaqiyatli sinxron vaqti.</summary>
    public DateTime? LastOkUtc { get; private set; }

    /// <summary>5 s — tsikl oralig'i.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromSeconds(30);

    public void Start()
    {
        // A second Start is ignored while a loop runs; after Dispose clears _cts, Start can launch
        // a fresh loop.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The task is not awaited, so LoopAsync catches every tick failure itself and keeps
        // looping.
        _ = Task.Run(() => LoopAsync(ct), ct);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var delay = Interval;
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (BridgeApiException ex)
            {
                // An unauthorized reply means the bridge rejected this node's secret, which gets
                // its own status text.
                Status = ex.IsUnauthorized ? "Ko'prik restoranni tanimadi (sir mos emas) — README: ko'prikni qayta ulash" : $"Ulanmagan: {ex.Message}";
                AppLog.Warn("Kuryer ko'prigi: " + ex.Message, ex.InnerException);
                delay = ErrorBackoff;
            }
            catch (ArgumentException ex) // noto'g'ri URL sozlamasi — uzluksiz xato jurnali yo'q
            {
                Status = $"Sozlama xato: {ex.Message}";
                delay = ErrorBackoff;
            }
            catch (Exception ex)
            {
                Status = $"Xato: {ex.Message}";
                AppLog.Error("Kuryer ko'prigi sinxronizatsiyasi xatosi", ex);
                delay = ErrorBackoff;
            }

            // Cancellation during the wait ends the loop instead of starting another tick.
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bir tik. Ma'lumotlar o'zgarib saqlanganda <b>true</b> qaytaradi.</summary>
    internal async Task<bool> TickAsync(CancellationToken ct = default)
    {
        // Ko'prikning o'zi ham tarifni tekshiradi (UI gating'dan mustaqil).
        if (!LicenseGate.Allows(PlanFeature.Delivery))
        {
            Status = "Tarifda yo'q (Pro tarifidan)";
            _registeredFor = "";
            return false;
        }
        var data = _repo.Load();
        // Clearing _registeredFor here means re-enabling the bridge registers again on the next
        // tick.
        if (data == null || !data.Settings.CourierBridgeEnabled) { Status = "O'chirilgan"; _registeredFor = ""; return false; }
        var license = _licenseKey();
        // Unlike the disabled cases, a missing license leaves _registeredFor untouched.
        if (string.IsNullOrWhiteSpace(license)) { Status = "Litsenziya kaliti topilmadi — ko'prik ishlamaydi"; return false; }

        var node = _node();
        if (string.IsNullOrWhiteSpace(node.CourierBridgeSecret))
        {
            // 32 random bytes become a 64-character lowercase hex secret, generated once and saved
            // so later ticks and restarts reuse it.
            node.CourierBridgeSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _saveNode();
        }

        var client = new RestaurantBridgeClient(_http, data.Settings.CourierBridgeUrl, license, node.CourierBridgeSecret);
        var changed = false;

        // Ro'yxatga olish: birinchi tik, yoki URL/litsenziya almashganda.
        var registration = data.Settings.CourierBridgeUrl.Trim() + "|" + license.Trim();
        // Both parts are trimmed, so URL "u " with license " k" gives "u|k" and whitespace-only
        // edits do not cause re-registration.
        if (_registeredFor != registration || string.IsNullOrEmpty(data.Settings.CourierRestaurantCode))
        {
            var reg = await client.RegisterAsync(data.Settings.RestaurantName, ct).ConfigureAwait(false);
            _registeredFor = registration;
            _lastSnapshot = null; // yangi xizmatda roʻyxatni qayta chiqar
            if (!string.IsNullOrWhiteSpace(reg.RestaurantCode) && reg.RestaurantCode != data.Settings.CourierRestaurantCode)
            {
                // Faqat qiymat o'zgarganda eng so'nggi diskdagi holatga saqlaydi
                var stored = _repo.Update(d =>
                {
                    // Rechecks against the latest stored state, since data was loaded earlier and
                    // may be stale.
                    if (d.Settings.CourierRestaurantCode == reg.RestaurantCode) return false;
                    d.Settings.CourierRestaurantCode = reg.RestaurantCode;
                    return true;
                });
                // Only a non-null result from Update replaces data and marks the tick as changed.
                if (stored != null) { data = stored; changed = true; }
            }
        }

        // 1) Hodisalarni olib, bazaga qo'llash
        var events = await client.GetEventsAsync(node.CourierLastEventId, ct).ConfigureAwait(false);
        if (events.Count > 0)
        {
            var stored = _repo.Update(d => CourierBridgeSync.ApplyEvents(d, events));
            if (stored != null) { data = stored; changed = true; }
            // Math.Max stops the cursor moving backwards; with cursor 40 and events 41 to 45 it
            // becomes 45.
            node.CourierLastEventId = Math.Max(node.CourierLastEventId, events.Max(e => e.Id));
            _saveNode();
        }

        // 2) Holatni yuborish: o'zgarganda yoki heartbeat oralig'ida
        var snapshot = CourierBridgeSync.BuildSnapshot(data, _utcNow());
        var json = JsonSerializer.Serialize(snapshot, BridgeJson.Options);
        // Even an unchanged snapshot is resent once more than 60 seconds have passed since the
        // last sync.
        if (json != _lastSnapshot || _utcNow() - _lastSyncUtc > Heartbeat)
        {
            await client.SyncAsync(snapshot, ct).ConfigureAwait(false);
            // Recorded only after SyncAsync returns, so a failed send is retried on the next tick.
            _lastSnapshot = json;
            _lastSyncUtc = _utcNow();
        }

        // Reached only when every bridge call in this tick succeeded.
        LastOkUtc = _utcNow();
        Status = $"Ulangan • restoran kodi: {data.Settings.CourierRestaurantCode}";
        return changed;
    }

    public void Dispose()
    {
        // Cancels the loop's token, which ends it at its next await; Dispose does not wait for the
        // loop to finish.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}

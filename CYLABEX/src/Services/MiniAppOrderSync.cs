/*
 * Pulls queued Mini App orders from the site by polling. Each order's Telegram signature is
 * checked, the order is turned into a session, placed through the backend, and the customer gets a
 * reply through the injected send delegate. PollAsync reads the site cursor from the node settings
 * and handles newer orders in ascending id order, advancing and saving the cursor before each one.
 * HandleAsync stops at the first failure: a bad signature, a missing or unparsable order, or too
 * many active orders. For every failure except a bad signature it tells the customer why.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// Mini App'dan kelgan buyurtmalarni qabul qilish va mijozga xabar yuborish.
///
///   • Navbatdagi buyurtmalar (GET tg_orders.php?after=…) — POLLING orqali: kassa tashqariga o'zi ulanadi,
///     kompyuterning hech qanday portini ochish talab qilinmaydi.
///   • Har bir buyurtma Telegram imzosi (init) bilan tekshiriladi; imzo noto'g'ri bo'lsa rad etiladi.
public sealed class MiniAppOrderSync
{
    private readonly HttpClient _http;
    private readonly IOrderBotBackend _backend;
    private readonly Func<string, BotOutgoing, System.Threading.CancellationToken, Task> _send;   // bot yuboruvchisi (token argumenti bilan)
    private readonly Action _saveNode;
    private readonly Func<DateTime> _utcNow;

    public MiniAppOrderSync(IOrderBotBackend backend,
                            Func<string, BotOutgoing, System.Threading.CancellationToken, Task> send,
                            Action saveNode, HttpClient? http = null, Func<DateTime>? utcNow = null)
    {
        _backend = backend; _send = send; _saveNode = saveNode;
        // Without an injected client, a 20-second timeout bounds each poll request.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The clock is used only when validating the signature's age, so an injected clock
        // controls how old init data may be.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    // ---------- polling ----------

    /// Bitta navbatdagi bo'laklarni tortib olish; qabul qilinganlarning soni.
    public async Task<int> PollAsync(NodeSettings node, string botToken, System.Threading.CancellationToken ct = default)
    {
        // If Load returns null or MiniAppSite.Get finds no endpoint, nothing is fetched and the
        // poll reports 0.
        var dataForEndpoint = _backend.Load(); var endpoint = dataForEndpoint == null ? null : MiniAppSite.Get(dataForEndpoint.Settings, node.QrMenuSecret);
        if (endpoint == null) return 0;
        // The cursor in the query asks the site only for orders after the last handled id; a null
        // response counts as 0 handled.
        var json = await MiniAppSite.SendAsync(_http, HttpMethod.Get, endpoint, $"api/tg_orders.php?after={node.OrderBotSiteLastId}", null, ct).ConfigureAwait(false);
        if (json is null) return 0;
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        int handled = 0;
        // Sorting ascending keeps the cursor moving forward. An element without a readable id
        // sorts as 0 and is then skipped below. Example: ids 7, 5, 9 with cursor 5 are handled as
        // 7 then 9, leaving the cursor at 9.
        foreach (var o in arr.EnumerateArray().OrderBy(o => o.TryGetProperty("id", out var i) && i.TryGetInt64(out var v) ? v : 0L))
        {
            // Ids at or below the cursor are skipped, so orders the site sends again are not
            // handled twice.
            if (o.TryGetProperty("id", out var idProp) && idProp.TryGetInt64(out var id) && id > node.OrderBotSiteLastId)
            {
                node.OrderBotSiteLastId = id;          // avval suriladi — aks holda mijozga ikki marta xabar borishi mumkin.
                // The cursor is saved before handling, so an order whose handling throws or is
                // interrupted is not retried on the next poll.
                _saveNode();
                await HandleAsync(id, o, botToken, ct).ConfigureAwait(false);
                // The count includes orders that HandleAsync rejected or answered with an error.
                handled++;
            }
        }
        return handled;
    }

    /// Bitta bo'lak: init (Telegram imzosi) + order → buyurtma.
    internal async Task HandleAsync(long siteId, JsonElement o, string botToken, System.Threading.CancellationToken ct)
    {
        // A missing or non-string init becomes null and is still passed to Validate, which then
        // yields no user.
        var initStr = o.TryGetProperty("init", out var initEl) && initEl.ValueKind == JsonValueKind.String ? initEl.GetString() : null;
        var user = TelegramInitData.Validate(initStr, botToken, _utcNow());
        if (user is null)
        {
            AppLog.Warn($"Mini App buyurtma (sayt #{siteId}): Telegram imzosi noto'g'ri yoki eskirgan — rad etildi");
            return;                                   // mijozga xabar yo'q: soxta 'user id' bo'lsa chat id ham bo'lmaydi
        }
        if (!o.TryGetProperty("order", out var orderEl)) { await ReplyAsync(botToken, user.Id, "😔 " + TelegramMessages.Escape("Buyurtma ma'lumoti yo'q."), ct).ConfigureAwait(false); return; }
        // The parser returns either a session or an error text. The error is escaped because
        // replies are sent as HTML.
        var (session, parseError) = MiniAppOrderParser.ToSession(orderEl, user.Id);
        if (session is null) { await ReplyAsync(botToken, user.Id, "😔 " + TelegramMessages.Escape(parseError), ct).ConfigureAwait(false); return; }

        var data = _backend.Load();
        // The active-order limit is checked against freshly loaded data. If Load returns null, the
        // check is skipped and the order is still placed.
        if (data != null && OrderBotEngine.ActiveOrders(data, session) >= OrderBotEngine.MaxActiveOrdersPerChat)
        { await ReplyAsync(botToken, user.Id, $"⏳ Sizda {OrderBotEngine.MaxActiveOrdersPerChat} ta faol buyurtma bor. Ular yetkazilgach yangisini bering 🙏", ct).ConfigureAwait(false); return; }

        // The order is stamped with local time, while the signature check uses the UTC clock.
        var placed = _backend.PlaceOrder(session, DateTime.Now);
        // Success yields the accepted message. Otherwise the escaped error is sent, plus a hint to
        // reopen the menu when the error contains "Savatni yangilang" (case-sensitive ordinal
        // match).
        string html = placed.OrderId is int okId ? OrderBotUi.Accepted(okId, placed.Total, session.Payment)
                                                 : "😔 " + TelegramMessages.Escape(placed.Error ?? "Buyurtmani qabul qilib bo'lmadi.")
                                                    + (placed.Error != null && placed.Error.Contains("Savatni yangilang", StringComparison.Ordinal) ? "\n\nIltimos, menyuni qaytadan ochib urinib ko'ring." : "");
        if (placed.OrderId != null) AppLog.Info($"Mini App buyurtma qabul qilindi: #{placed.OrderId} (sayt #{siteId})");
        await ReplyAsync(botToken, user.Id, html, ct).ConfigureAwait(false);
    }

    private async Task ReplyAsync(string token, long chatId, string html, System.Threading.CancellationToken ct)
    {
        // Only TelegramSendException is caught. Any other exception reaches PollAsync's caller,
        // with the cursor already advanced.
        try { await _send(token, new BotSendText(chatId, html), ct).ConfigureAwait(false); }
        catch (TelegramSendException ex) { AppLog.Warn("Mini App: mijozga javob yuborilmadi — " + ex.Message); }
    }
}

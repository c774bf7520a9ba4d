/*
 * Turns each incoming chat update into a list of outgoing bot actions (send, edit, delete, answer
 * callback) for a food-ordering bot, and does no network I/O itself. Handle is the single entry
 * point: it loads app data through the backend, refreshes the Mini App URL, touches the per-chat
 * session, then dispatches to the text-message path or the callback path. Both paths read and
 * mutate the same in-memory BotSession, whose Step drives a checkout sequence: Name, Phone,
 * Location, optional Landmark, Payment, Confirm. Carts arrive either by inline button callbacks or
 * as Mini App JSON, and are clamped against current menu capacity before checkout. Placing an
 * order is delegated to the backend.
 */
using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Buyurtma botining asosiy mantig'i (inbound → outbound).
/// Bu sinf tarmoqqa chiqmaydi — sessiya holati shu jarayon xotirasida yashaydi.
/// </summary>
public sealed class OrderBotEngine
{
    /// <summary>
    /// Limits shared by the checkout validation: name and address lengths are inclusive character
    /// counts, MaxActiveOrdersPerChat blocks a new checkout once that many orders are in progress,
    /// and MyOrdersCount is how many recent orders the order history shows.
    /// </summary>
    public const int MinNameLength = 2, MaxNameLength = 60,
        MinAddressLength = 5, MaxAddressLength = 200, MaxActiveOrdersPerChat = 3,
        MyOrdersCount = 5;

    private readonly IOrderBotBackend _backend;
    /// <summary>
    /// Clock used for session timestamps, pruning and order placement, so all three agree on what
    /// time it is.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Sessions keyed by chat id; each chat has at most one entry, created lazily by Session.
    /// </summary>
    private readonly Dictionary<long, BotSession> _sessions;
    /// <summary>null = Web App o'chirilgan (LAN rejimi, inline tugma + eski yo'l).</summary>
    private string? _miniAppUrl;
    /// <summary>
    /// Evaluated on each access, so the main reply keyboard always matches the URL set by the
    /// latest Handle call.
    /// </summary>
    private object? MainKb => OrderBotUi.MainKeyboard(_miniAppUrl);
    /// <summary>Mini App savatidagi qatorlar soni chegarasi.</summary>
    public const int MaxWebAppLines = 30;

    public OrderBotEngine(IOrderBotBackend backend,
        Dictionary<long, BotSession>? sessions = null, Func<DateTime>? now = null)
    {
        _backend = backend;
        // A caller-supplied dictionary is stored as is, so sessions can be kept by the caller and
        // handed to a new engine; otherwise a fresh empty one is used.
        _sessions = sessions ?? new Dictionary<long, BotSession>();
        // Defaults to local wall-clock time when no clock is injected.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Read-only view over the same dictionary the engine mutates, so it reflects later changes.
    /// </summary>
    public IReadOnlyDictionary<long, BotSession> Sessions => _sessions;

    public BotSession Session(long chatId)
    {
        // Get-or-create: an unknown chat gets a new session with only ChatId set, and it is stored
        // before being returned.
        if (!_sessions.TryGetValue(chatId, out var s))
            _sessions[chatId] = s = new BotSession { ChatId = chatId };
        return s;
    }

    /// <summary>Eskirgan sessiyalarni tozalaydi (xotira aylanmasin).</summary>
    public int PruneSessions(TimeSpan maxAge)
    {
        // A session survives only if its UpdatedAt is at or after now minus maxAge; Handle
        // refreshes UpdatedAt on every private update, so only chats idle longer than maxAge are
        // dropped.
        var cutoff = _now() - maxAge;
        // Keys are collected into a list first because removing entries while enumerating the
        // dictionary would invalidate the enumeration.
        var old = _sessions.Where(kv => kv.Value.UpdatedAt < cutoff).Select(kv => kv.Key).ToList();
        foreach (var k in old) _sessions.Remove(k);
        return old.Count;
    }

    /// <summary>Yangilanishni qayta ishlab, yuborish kerak bo'lgan xabarlarni qaytaradi.</summary>
    public IReadOnlyList<BotOutgoing> Handle(BotIncoming u)
    {
        var o = new List<BotOutgoing>();
        // Anything other than a private chat is ignored; a pressed inline button still gets an
        // empty callback answer so the client stops its loading indicator.
        if (!string.Equals(u.ChatType, "private", StringComparison.Ordinal))
        {
            // Botni guruhga qo'shish mumkin — javob bermaymiz, lekin callback
            // bosilsa ham klientni qotirib qo'ymaymiz.
            if (u.IsCallback) o.Add(new BotAnswerCallback(u.CallbackId));
            return o;
        }
        // Data is loaded once per update and passed down, so every handler in this update sees the
        // same snapshot.
        var data = _backend.Load();
        if (data is null)
        {
            // On a load failure callbacks get an alert-style answer and messages get a plain
            // warning; no session is created or touched.
            if (u.IsCallback) o.Add(new BotAnswerCallback(u.CallbackId, "Texnik nosozlik, keyinroq urinib ko'ring", true));
            else o.Add(new BotSendText(u.ChatId, "⚠️ Texnik nosozlik. Birozdan keyin urinib ko'ring.", null));
            return o;
        }
        // Menyu tugmasi holati (URL)
        _miniAppUrl = OrderBotCatalog.MiniAppUrl(data.Settings);
        var s = Session(u.ChatId);
        // Timestamp is refreshed before dispatch, which is what keeps active chats out of
        // PruneSessions.
        s.UpdatedAt = _now();
        if (u.IsCallback) HandleCallback(o, s, u, data);
        else HandleMessage(o, s, u, data);
        return o;
    }

    private void HandleMessage(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data)
    {
        // Mini App payloads take priority over any text in the same message.
        if (u.WebAppData is not null) { HandleWebAppData(o, s, u, data); return; }
        var text = (u.Text ?? "").Trim();
        // Extracts the bare command: "/start@SomeBot extra" splits on space and '@' to "/start",
        // lower-cased; text without a leading slash yields an empty command that matches no case.
        var cmd = text.StartsWith('/') ? text.Split(' ', '@')[0].ToLowerInvariant() : "";
        switch (cmd)
        {
            // /start always clears any checkout in progress, then shows categories in button mode
            // or an open-app button in Mini App mode.
            case "/start":
                s.ResetCheckout();
                o.Add(new BotSendText(s.ChatId, OrderBotUi.Welcome(u.FirstName, data.Settings.RestaurantName, _miniAppUrl is not null), MainKb));
                if (_miniAppUrl is null) { SendCategories(o, s, data); return; }
                SendOpenApp(o, s);
                return;
            // The guarded cases must precede the plain "/menu" and "/cart" cases: in button mode
            // they open the in-chat menu and cart, and in Mini App mode control falls through to
            // the open-app prompt.
            case "/menu" when _miniAppUrl is null:
                s.ResetCheckout();
                SendMain(o, s, "🍽");
                SendCategories(o, s, data);
                return;
            case "/cart" when _miniAppUrl is null:
                SendCart(o, s, data);
                return;
            case "/menu":
            case "/cart":
                SendOpenApp(o, s);
                return;
            case "/orders":
                SendMyOrders(o, s, data);
                return;
            case "/cancel":
                CancelCheckout(o, s);
                return;
        }
        // Mini App rejimida buyurtma faqat 'sendData' orqali keladi.
        if (_miniAppUrl is not null)
        {
            // In Mini App mode any non-command text abandons a checkout in progress, because
            // ordering there happens only through the app's payload.
            s.ResetCheckout();
            switch (text)
            {
                case "📦 Buyurtmalarim": SendMyOrders(o, s, data); return;
                case "ℹ️ Biz haqimizda": o.Add(new BotSendText(s.ChatId, OrderBotUi.Info(data.Settings), MainKb)); return;
            }
            SendOpenApp(o, s);
            return;
        }
        // Cancel is checked before the step dispatch so it works at every checkout step.
        if (text == "❌ Bekor qilish") { CancelCheckout(o, s); return; }
        // While a checkout step is waiting for input, all non-command text goes to the step
        // handler; Idle and Confirm fall through to the main-menu buttons instead.
        if (s.Step != OrderStep.Idle && s.Step != OrderStep.Confirm)
        {
            HandleCheckoutInput(o, s, u, data, text);
            return;
        }
        // Tugmalar qo'lda terilsa ham ishlaydi
        switch (text)
        {
            case "🍽 Menyu": SendCategories(o, s, data); return;
            case "🛒 Savat": SendCart(o, s, data); return;
            case "📦 Buyurtmalarim": SendMyOrders(o, s, data); return;
            case "ℹ️ Biz haqimizda": o.Add(new BotSendText(s.ChatId, OrderBotUi.Info(data.Settings), MainKb)); return;
            default:
                // At the Confirm step typed text only points back to the confirm button on the
                // summary message; it never places the order.
                o.Add(new BotSendText(s.ChatId,
                    s.Step == OrderStep.Confirm ? "☝️ Buyurtmani yuqoridagi «✅ Tasdiqlash» tugmasi bilan tasdiqlang."
                    : "Buyurtma berish uchun «🍽 Menyu» tugmasini bosing 👇", MainKb));
                return;
        }
    }

    /// <summary>
    /// Rasmiylashtirish bosqichlariga kiritilgan matn/kontakt/lokatsiya.
    /// </summary>
    private void HandleCheckoutInput(List<BotOutgoing> o, BotSession s, BotIncoming u,
        AppData data, string text)
    {
        // Back is handled per step; the Name step has no back case, and the back label is rejected
        // there by IsFreeText.
        var back = text == "⬅️ Orqaga";
        switch (s.Step)
        {
            case OrderStep.Name:
                // Keyboard labels and slash text are rejected so a tapped button is never saved as
                // a name.
                if (!IsFreeText(text) || text.Length is < MinNameLength or > MaxNameLength)
                { o.Add(new BotSendText(s.ChatId, $"❗️ Ismingizni yozing ({MinNameLength}–{MaxNameLength} ta harf).")); return; }
                s.Name = text;
                AskPhone(o, s);
                return;
            case OrderStep.Phone:
                if (back) { AskName(o, s, u); return; }
                // A shared contact wins over typed text; typed text must pass the Uzbek phone
                // check before normalising, otherwise the result is empty and rejected by the
                // length test below.
                var raw = u.ContactPhone is not null ? CustomerBook.NormalizePhone(u.ContactPhone)
                    : CustomerBook.IsValidUzPhone(text) ? CustomerBook.NormalizePhone(text) : "";
                if (raw.Length < 9)
                { o.Add(new BotSendText(s.ChatId, "❗️ Raqam noto'g'ri. «📱 Raqamni yuborish» tugmasini bosing yoki shunday yozing: <b>+998 90 123 45 67</b>")); return; }
                s.Phone = raw;
                AskLocation(o, s, data);
                return;
            case OrderStep.Location:
                if (back) { AskPhone(o, s); return; }
                // A valid map point clears any typed address and moves to the Landmark step
                // instead of Payment.
                if (u.Latitude is double lat && u.Longitude is double lon && IsValidPoint(lat, lon))
                {
                    s.Latitude = lat; s.Longitude = lon; s.Address = ""; s.Step = OrderStep.Landmark;
                    o.Add(new BotSendText(s.ChatId, OrderBotUi.AskLandmark, OrderBotUi.LandmarkKeyboard()));
                    return;
                }
                if (!IsFreeText(text) || text.Length is < MinAddressLength or > MaxAddressLength)
                { o.Add(new BotSendText(s.ChatId, $"❗️ Lokatsiya yuboring yoki manzilni to'liqroq yozing ({MinAddressLength}–{MaxAddressLength} belgi).")); return; }
                // A typed address clears coordinates and landmark, so a session holds either a
                // point or an address, and the Landmark step is skipped.
                s.Address = text; s.Latitude = s.Longitude = null; s.Landmark = "";
                AskPayment(o, s);
                return;
            case OrderStep.Landmark:
                if (back) { AskLocation(o, s, data); return; }
                // Sending another point at the Landmark step replaces the coordinates and asks
                // again, staying on this step.
                if (u.Latitude is double lat2 && u.Longitude is double lon2 && IsValidPoint(lat2, lon2))
                {
                    s.Latitude = lat2; s.Longitude = lon2;
                    o.Add(new BotSendText(s.ChatId, OrderBotUi.AskLandmark, OrderBotUi.LandmarkKeyboard()));
                    return;
                }
                if (text == "⏭ O'tkazib yuborish") s.Landmark = "";
                else if (IsFreeText(text) && text.Length <= MaxAddressLength) s.Landmark = text;
                else { o.Add(new BotSendText(s.ChatId, "❗️ Mo'ljalni yozing yoki «⏭ O'tkazib yuborish» tugmasini bosing.")); return; }
                AskPayment(o, s);
                return;
            case OrderStep.Payment:
                if (back)
                {
                    // Back from Payment returns to Landmark when coordinates exist, otherwise to
                    // the address prompt, mirroring the path taken forward.
                    if (s.Latitude is not null) { s.Step = OrderStep.Landmark; o.Add(new BotSendText(s.ChatId, OrderBotUi.AskLandmark, OrderBotUi.LandmarkKeyboard())); }
                    else AskLocation(o, s, data);
                    return;
                }
                if (text != "💵 Naqd" && text != "💳 Karta")
                { o.Add(new BotSendText(s.ChatId, "❗️ To'lov turini pastdagi tugmalardan tanlang 👇")); return; }
                // Only the two button labels are accepted, and they are stored as the plain words
                // without emoji.
                s.Payment = text == "💳 Karta" ? "Karta" : "Naqd";
                s.Step = OrderStep.Confirm;
                o.Add(new BotSendText(s.ChatId, "👌 Deyarli tayyor!", MainKb));
                // The confirmation summary is sent after the keyboard reset so the inline confirm
                // buttons sit on the last message.
                var (sumText, sumKb) = OrderBotUi.Summary(data, s);
                o.Add(new BotSendText(s.ChatId, sumText, sumKb));
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Free text is non-empty, does not start with '/', and is not one of the reply-keyboard button
    /// labels, so button taps cannot be taken as a name, address or landmark.
    /// </summary>
    private static bool IsFreeText(string text) =>
        text.Length > 0 && !text.StartsWith('/')
        && text is not ("🍽 Menyu" or "🛒 Savat" or "💳 Karta" or "📦 Buyurtmalarim"
            or "ℹ️ Biz haqimizda" or "⬅️ Orqaga" or "⏭ O'tkazib yuborish"
            or "📱 Raqamni yuborish" or "💵 Naqd"
            or "📍 Joylashuvni yuborish");

    /// <summary>Telegram bilan N/L bir xil (±90/180); (0,0) «odatiy default» ma'no qiladi → rad.</summary>
    private static bool IsValidPoint(double lat, double lon) =>
        lat is >= -90 and <= 90 && lon is >= -180 and <= 180 && !(lat == 0 && lon == 0);

    /// <summary>
    /// Offers the previously entered name and the chat's first name as quick choices.
    /// </summary>
    private void AskName(List<BotOutgoing> o, BotSession s, BotIncoming u)
    {
        s.Step = OrderStep.Name;
        o.Add(new BotSendText(s.ChatId, OrderBotUi.AskName, OrderBotUi.NameKeyboard([s.Name, u.FirstName])));
    }

    private static void AskPhone(List<BotOutgoing> o, BotSession s)
    {
        s.Step = OrderStep.Phone;
        o.Add(new BotSendText(s.ChatId, OrderBotUi.AskPhone, OrderBotUi.PhoneKeyboard(s.Phone)));
    }
    /// <summary>
    /// Saved addresses are looked up by the phone just entered, and only those no longer than
    /// MaxAddressLength are offered, so picking one passes that check.
    /// </summary>
    private static void AskLocation(List<BotOutgoing> o, BotSession s, AppData data)
    {
        s.Step = OrderStep.Location;
        var saved = CustomerBook.Find(data, s.Phone)?.Addresses ?? [];
        o.Add(new BotSendText(s.ChatId, OrderBotUi.AskLocation,
            OrderBotUi.LocationKeyboard(saved.Where(a => a.Length <= MaxAddressLength))));
    }
    private static void AskPayment(List<BotOutgoing> o, BotSession s)
    {
        s.Step = OrderStep.Payment;
        o.Add(new BotSendText(s.ChatId, OrderBotUi.AskPayment, OrderBotUi.PaymentKeyboard()));
    }

    /// <summary>
    /// Inline button that opens the Mini App at the current URL.
    /// </summary>
    private void SendOpenApp(List<BotOutgoing> o, BotSession s) => o.Add(new BotSendText(s.ChatId,
        "👇 Buyurtma berish uchun menyuni oching — taom tanlash, manzil va to'lov hammasi shu yerda:", OrderBotUi.OpenAppInline(_miniAppUrl)));

    private void SendMain(List<BotOutgoing> o, BotSession s, string text) =>
        o.Add(new BotSendText(s.ChatId, text, MainKb));

    private void CancelCheckout(List<BotOutgoing> o, BotSession s)
    {
        // Read before the reset, which is what lets the reply distinguish an aborted checkout from
        // a plain return to the main menu.
        var had = s.Step != OrderStep.Idle;
        s.ResetCheckout();   // savat saqlanib qoladi
        SendMain(o, s, had ? "❌ Rasmiylashtirish bekor qilindi. Savatingiz saqlanib qoldi 🛒" : "Bosh menyu 👇");
    }

    private static void SendCategories(List<BotOutgoing> o, BotSession s, AppData data)
    {
        var (t, kb) = OrderBotUi.Categories(data, s);
        o.Add(new BotSendText(s.ChatId, t, kb));
    }

    private static void SendCart(List<BotOutgoing> o, BotSession s, AppData data)
    {
        var (t, kb) = OrderBotUi.Cart(data, s);
        o.Add(new BotSendText(s.ChatId, t, kb));
    }

    private void SendMyOrders(List<BotOutgoing> o, BotSession s, AppData data)
    {
        // Most recent orders first by descending Id, limited to MyOrdersCount, and only those
        // created from this chat.
        var mine = data.Deliveries.Where(d => d.TelegramChatId == s.ChatId)
            .OrderByDescending(d => d.Id).Take(MyOrdersCount).ToList();
        o.Add(new BotSendText(s.ChatId, OrderBotUi.MyOrders(mine), MainKb));
    }

    /// <summary>
    /// Mini App sendData — savat mijozdan keladi va shu yerda tekshiriladi.
    /// </summary>
    private void HandleWebAppData(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data)
    {
        // Payloads are processed only when no Mini App URL is configured; otherwise the user is
        // asked to reopen the app.
        if (_miniAppUrl is not null)
        {
            o.Add(new BotSendText(s.ChatId, "🔄 Menyu yangilandi — iltimos, qaytadan oching.",
                OrderBotUi.OpenAppInline(_miniAppUrl)));
            return;
        }
        var pairs = ParseWebAppCart(u.WebAppData);
        if (pairs is null)
        { o.Add(new BotSendText(s.ChatId, "⚠️ Savatni o'qib bo'lmadi. Menyuni qaytadan oching.", MainKb)); return; }
        // FAQAT hozirda menyuda bor va sotuvda bo'lgan, hozirgi sig'im bilan qoplanadigan
        // taomlar — olingan son server holatidan OSHIB KETMAYDI.
        var cart = new Dictionary<int, int>();
        int removed = 0;
        // Repeated ids are merged and each total is clamped to the item's current maximum; for
        // lines (7,3) and (7,2) with max 4 the cart gets 4. Unknown, unlisted or zero-capacity
        // lines are dropped and each counts once in removed.
        foreach (var (id, qty) in pairs)
        {
            var it = data.Menu.FirstOrDefault(m => m.Id == id);
            int max = it is not null && OrderBotCatalog.IsListed(it) ? OrderBotCatalog.MaxQty(data, it) : 0;
            if (max == 0) { removed++; continue; }
            cart[id] = Math.Min(cart.GetValueOrDefault(id) + qty, max);
        }
        // Checkout state is reset before the cart is replaced, so a payload always starts a fresh
        // checkout and discards any earlier cart.
        s.ResetCheckout();
        s.Cart = cart;
        if (cart.Count == 0)
        { o.Add(new BotSendText(s.ChatId, "😔 Tanlangan taomlar hozir mavjud emas. Menyuni qaytadan oching.", MainKb)); return; }
        var (t, kb) = OrderBotUi.Cart(data, s);
        if (removed > 0) t = $"⚠️ {removed} ta taom hozir mavjud emas — savatdan olib tashlandi.\n\n" + t;
        o.Add(new BotSendText(s.ChatId, t, kb));
        // Availability and the active-order limit are checked after the cart is shown, so the cart
        // is kept even when checkout cannot start.
        if (!OrderBotCatalog.AcceptsOrders(data)) { o.Add(new BotSendText(s.ChatId, OrderBotUi.Closed(data.Settings), MainKb)); return; }
        var active = ActiveOrders(data, s);
        if (active >= MaxActiveOrdersPerChat)
        { o.Add(new BotSendText(s.ChatId, $"⏳ Sizda {active} ta faol buyurtma bor. Ular yetkazilgach yangisini bering 🙏", MainKb)); return; }
        // Goes straight to the Name step, skipping the cart checkout button.
        AskName(o, s, u);
    }

    /// <summary>
    /// WebAppData — {"v":1,"i":[[itemId,qty],...]} (30 qator × 50 dona).
    /// null = yaroqsiz JSON yoki versiya.
    /// </summary>
    internal static List<(int id, int qty)>? ParseWebAppCart(string? json)
    {
        // Empty, whitespace or payloads over 4096 characters are rejected before parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The root must be an object with an integer "v" equal to 1 and an array "i"; any
            // mismatch returns null rather than an empty list.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
                || !v.TryGetInt32(out int ver) || ver != 1
                || !root.TryGetProperty("i", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<(int, int)>();
            // Only the first MaxWebAppLines entries are read. Malformed entries (not a two-number
            // pair, non-integer, or non-positive) are skipped silently, and quantities are capped
            // at MaxQtyPerItem; an empty "i" yields an empty list, not null.
            foreach (var p in items.EnumerateArray().Take(MaxWebAppLines))
            {
                if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2) continue;
                if (p[0].ValueKind != JsonValueKind.Number || p[1].ValueKind != JsonValueKind.Number) continue;
                if (p[0].TryGetInt32(out int id) && p[1].TryGetInt32(out int qty) && id > 0 && qty > 0)
                    list.Add((id, Math.Min(qty, OrderBotUi.MaxQtyPerItem)));
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Active means a delivery for this chat whose stage lies from New up to but not including
    /// Delivered.
    /// </summary>
    internal static int ActiveOrders(AppData data, BotSession s) => data.Deliveries.Count(d =>
        d.TelegramChatId == s.ChatId && OrderBotStatus.Stage(d) is >= OrderBotStatus.New and < OrderBotStatus.Delivered);

    private void HandleCallback(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data)
    {
        // Callback data is "action:id:third"; for "c:4:2" the action is category 4 at page 2,
        // while for "q" and "a" the third part carries a quantity. A missing or non-integer id
        // becomes null and a missing third part becomes 0.
        var parts = (u.CallbackData ?? "").Split(':');
        int? id = parts.Length > 1 && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        int page = parts.Length > 2 && int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
        string? toast = null; bool alert = false;
        // Unknown actions, and actions whose required id is missing, only break out; the callback
        // is still answered at the end.
        switch (parts[0])
        {
            case "m":
                EditOrSend(o, s, u, OrderBotUi.Categories(data, s));
                break;
            case "c":
                if (id is null) break;
                var cat = OrderBotCatalog.FindCategory(data, id.Value);
                // A category that no longer exists falls back to the category list with a toast
                // instead of an error.
                if (cat is null) { toast = "Menyu yangilandi"; EditOrSend(o, s, u, OrderBotUi.Categories(data, s)); break; }
                EditOrSend(o, s, u, OrderBotUi.CategoryItems(data, s, cat, page));
                break;
            case "i":
                if (id is null) break;
                (toast, alert) = ShowItem(o, s, u, data, id.Value);
                break;
            case "q":
                if (id is null) break;
                (toast, alert) = ChangeCardQty(o, s, u, data, id.Value, page);
                break;
            case "a":
                if (id is null) break;
                (toast, alert) = AddToCart(o, s, u, data, id.Value, page);
                break;
            case "b":   // «📋 Taomlar» — orqaga qaytish.
                // The item card may be a photo, so it is deleted and the list is sent as a new
                // message rather than edited in place.
                if (u.MessageId is int bId) o.Add(new BotDelete(s.ChatId, bId));
                var (bt, bkb) = id is int bCat && OrderBotCatalog.FindCategory(data, bCat) is { } bc
                    ? OrderBotUi.CategoryItems(data, s, bc, 0)
                    : OrderBotUi.Categories(data, s);
                o.Add(new BotSendText(s.ChatId, bt, bkb));
                break;
            case "cart":
                SendCart(o, s, data);
                break;
            case "ci": case "cd": case "cx":
                if (id is null) break;
                toast = ChangeCart(s, data, parts[0], id.Value);
                EditOrSend(o, s, u, OrderBotUi.Cart(data, s));
                break;
            case "clr":
                s.Cart.Clear();
                toast = "Savat tozalandi";
                EditOrSend(o, s, u, OrderBotUi.Cart(data, s));
                break;
            case "co":
                (toast, alert) = StartCheckout(o, s, u, data);
                break;
            case "ok":
                (toast, alert) = Confirm(o, s, u);
                break;
            case "no":
                // The summary's buttons are removed only when the chat is still at Confirm, so
                // older messages are left as they are.
                if (u.MessageId is int cmId && s.Step == OrderStep.Confirm)
                    o.Add(new BotEditMarkup(s.ChatId, cmId, null));
                CancelCheckout(o, s);
                break;
            case "na":
                toast = "Afsuski, bu taom hozir tugagan 😔"; alert = true;
                break;
        }
        // Every callback gets exactly one answer, carrying any toast and alert flag set above.
        o.Add(new BotAnswerCallback(u.CallbackId, toast, alert));
    }

    private static void EditOrSend(List<BotOutgoing> o, BotSession s, BotIncoming u, (string text, object? kb) view)
    {
        // Edits the pressed message when its id is known, otherwise sends a new one.
        if (u.MessageId is int mid) o.Add(new BotEditText(s.ChatId, mid, view.text, view.kb));
        else o.Add(new BotSendText(s.ChatId, view.text, view.kb));
    }

    private static (string? toast, bool alert) ShowItem(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data, int itemId)
    {
        var it = data.Menu.FirstOrDefault(m => m.Id == itemId);
        if (it is null || !OrderBotCatalog.IsListed(it)) return ("Bu taom hozir menyuda yo'q", true);
        // Listed and in-stock are checked separately so the user gets a distinct message for each.
        if (OrderBotCatalog.IsOutOfStock(data, it)) return ("Afsuski, bu taom hozir tugagan 😔", true);
        // Items without a category use 0 for the back-button target.
        int catId = OrderBotCatalog.CategoryOf(data, it)?.Id ?? 0;
        // The list message is deleted because the card is sent as a new photo or text message.
        if (u.MessageId is int mid) o.Add(new BotDelete(s.ChatId, mid));
        var caption = OrderBotUi.ItemCaption(it, 1);
        var kb = OrderBotUi.ItemKeyboard(it, 1, catId);
        // Rasm yaroqsiz bo'lsa, matn bilan yuboriladi.
        if (DecodeImage(it.ImageBase64) is { } img) o.Add(new BotSendPhoto(s.ChatId, img, caption, kb));
        else o.Add(new BotSendText(s.ChatId, caption, kb));
        return (null, false);
    }

    private static (string? toast, bool alert) ChangeCardQty(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data, int itemId, int qty)
    {
        var it = data.Menu.FirstOrDefault(m => m.Id == itemId);
        if (it is null || !OrderBotCatalog.IsListed(it)) return ("Bu taom hozir menyuda yo'q", true);
        // The requested quantity comes from the callback; below 1 gives a soft toast, above the
        // current maximum an alert, and only a valid value edits the card's keyboard.
        if (qty < 1) return ("Kamida 1 ta", false);
        int max = OrderBotCatalog.MaxQty(data, it);
        if (qty > max) return (max == 0 ? "Afsuski, bu taom tugagan 😔" : $"Hozir ko'pi bilan {max} ta buyurtma qilish mumkin", true);
        int catId = OrderBotCatalog.CategoryOf(data, it)?.Id ?? 0;
        if (u.MessageId is int mid) o.Add(new BotEditMarkup(s.ChatId, mid, OrderBotUi.ItemKeyboard(it, qty, catId)));
        return (null, false);
    }

    private static (string? toast, bool alert) AddToCart(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data, int itemId, int qty)
    {
        var it = data.Menu.FirstOrDefault(m => m.Id == itemId);
        if (it is null || !OrderBotCatalog.IsListed(it)) return ("Bu taom hozir menyuda yo'q", true);
        int max = OrderBotCatalog.MaxQty(data, it);
        s.Cart.TryGetValue(itemId, out var has);
        // Savatdagi son + qo'shilayotgan son sig'imdan oshmaydi.
        int add = Math.Min(has + Math.Max(1, qty), max) - has;
        // Zero or less means nothing fits; the message says sold out when max is 0, otherwise how
        // many are already in the cart.
        if (add <= 0) return (max == 0 ? "Afsuski, bu taom tugagan 😔" : $"Savatda allaqachon {has} ta — ko'pi bilan {max} ta", true);
        s.Cart[itemId] = has + add;
        int catId = OrderBotCatalog.CategoryOf(data, it)?.Id ?? 0;
        if (u.MessageId is int mid) o.Add(new BotEditMarkup(s.ChatId, mid, OrderBotUi.AddedKeyboard(catId)));
        return ($"✅ Savatga qo'shildi: {add} × {it.Name}", false);
    }

    private static string? ChangeCart(BotSession s, AppData data, string action, int itemId)
    {
        // Only items already in the cart can change; anything else returns no toast and changes
        // nothing.
        if (!s.Cart.TryGetValue(itemId, out var qty)) return null;
        var item = data.Menu.FirstOrDefault(m => m.Id == itemId);
        // "ci" adds one, "cd" removes one, and any other action, such as "cx", sets zero so the
        // line is removed below.
        int next = action == "ci" ? qty + 1 : action == "cd" ? qty - 1 : 0;
        // The increment is capped only when the item is still on the menu.
        if (action == "ci" && item is not null && next > OrderBotCatalog.MaxQty(data, item)) return "Ko'proq buyurtma qilib bo'lmaydi";
        if (next <= 0) { s.Cart.Remove(itemId); return "Savatdan olib tashlandi"; }
        s.Cart[itemId] = next;
        return null;
    }

    private (string? toast, bool alert) StartCheckout(List<BotOutgoing> o, BotSession s, BotIncoming u, AppData data)
    {
        // Cart keys that CartLines does not return are removed before checkout, so the rest of
        // checkout sees only those lines.
        var lines = OrderBotCatalog.CartLines(data, s);
        var listed = lines.Select(l => l.Item.Id).ToHashSet();
        foreach (var d in s.Cart.Keys.Where(id => !listed.Contains(id)).ToList()) s.Cart.Remove(d);
        if (listed.Count == 0) return ("Savatingiz bo'sh — avval taom tanlang", true);
        if (!OrderBotCatalog.AcceptsOrders(data)) { o.Add(new BotSendText(s.ChatId, OrderBotUi.Closed(data.Settings), MainKb)); return (null, false); }
        var active = ActiveOrders(data, s);
        if (active >= MaxActiveOrdersPerChat) return ($"Sizda {active} ta faol buyurtma bor. Ular yetkazilgach yangisini bering 🙏", true);
        // Restarting from the Confirm step strips the buttons from the old summary so it cannot be
        // confirmed later.
        if (s.Step == OrderStep.Confirm && u.MessageId is int cmId) o.Add(new BotEditMarkup(s.ChatId, cmId, null));
        s.ResetCheckout();
        AskName(o, s, u);
        return (null, false);
    }

    /// <summary>
    /// Buyurtmani qabul qilish: backend hamma tekshiruvlarni takrorlaydi.
    /// </summary>
    private (string? toast, bool alert) Confirm(List<BotOutgoing> o, BotSession s, BotIncoming u)
    {
        // Only a session at the Confirm step can place an order; after a reset or restart the old
        // summary's button gets this alert.
        if (s.Step != OrderStep.Confirm)
            return ("Bu buyurtma eskirgan. Savatdan qaytadan rasmiylashtiring.", true);
        // The backend repeats all validation and decides the outcome; an order id signals success.
        var res = _backend.PlaceOrder(s, _now());
        // Buttons are removed whether placement succeeds or fails, so one summary cannot be
        // submitted twice.
        if (u.MessageId is int mid) o.Add(new BotEditMarkup(s.ChatId, mid, null));
        if (res.OrderId is not int orderId)
        {
            s.ResetCheckout();
            // On failure the checkout resets but the cart is kept; the backend's error text is
            // escaped before being sent.
            SendMain(o, s, "😔 " + TelegramMessages.Escape(res.Error ?? "Buyurtmani qabul qilib bo'lmadi.") + "\n\nSavatingiz saqlanib qoldi 🛒");
            return (null, false);
        }
        // The payment is read here because the reset below follows and the acceptance message
        // still needs it.
        var payment = s.Payment;   // reset'dan oldin olish kerak
        s.Cart.Clear();
        s.ResetCheckout();
        o.Add(new BotSendText(s.ChatId, OrderBotUi.Accepted(orderId, res.Total, payment), MainKb));
        return ("✅ Qabul qilindi", false);
    }

    /// <summary>
    /// 'data:image/...;base64,...' yoki toza base64 — 10 MB chegarasi bilan.
    /// Yaroqsiz bo'lsa null qaytaradi.
    /// </summary>
    internal static byte[]? DecodeImage(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        // For a data URI only the text after the first comma is decoded;
        // "data:image/png;base64,AAAA" decodes "AAAA" to three bytes. Other input is decoded
        // whole.
        var comma = base64.IndexOf(',');
        var raw = base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0
            ? base64[(comma + 1)..] : base64;
        try
        {
            var bytes = Convert.FromBase64String(raw.Trim());
            // Only 1 byte to 10 MiB is accepted; anything else, or invalid base64, yields null and
            // the item is sent as text.
            return bytes.Length is > 0 and <= 10 * 1024 * 1024 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }
}

/*
 * Wraps Telegram Bot API calls over one HttpClient, with every request going through PostAsync,
 * which builds the URL from the base address and the trimmed token and turns network failures and
 * timeouts into TelegramSendException. Channel sends (SendMessageAsync, SendDocumentAsync) check
 * the token and chat id with TelegramSecrets first and then hand the response to ReadOkAsync.
 * Order-bot calls (GetUpdatesAsync, SendAsync) go through CallAsync, which also returns the
 * reply's result element. Failed replies are mapped to user-facing texts by Explain, a 409 can get
 * its own text, and a 429's retry_after is carried on the exception. The static DefaultBaseUrl is
 * read only when an instance is built, so it must be set before construction to take effect.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYLABEX.Services;

/// <summary>
/// Bot API: kanalga xabar va fayl yuborish (HTML parse-mode + xato matnini tarjima
/// qilish) va bot bilan suhbatlashganlarni aniqlash. HttpClient berilmasa —
/// o'zinikini 15 soniyalik taymaut bilan yaratadi.
/// </summary>
public sealed class TelegramBotApi
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so Telegram's lowercase
    /// ok/result/description/parameters keys bind to TgResponse; retry_after needs its explicit
    /// JsonPropertyName because the snake_case key does not match RetryAfter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    private const string TelegramUrl = "https://api.telegram.org";
    /// <summary>
    /// Shared by all instances; a change affects only instances created afterwards, because the
    /// constructor copies the value into _baseUrl.
    /// </summary>
    private static string _defaultBaseUrl = TelegramUrl;

    /// <summary>
    /// Bot API address used when none is passed: NodeSettings.TelegramApiBaseUrl, set where node.json
    /// is loaded; a blank one means Telegram's own.
    /// </summary>
    public static string DefaultBaseUrl
    {
        get => _defaultBaseUrl;
        // A blank or whitespace value restores the public Telegram address, so the backing field
        // never holds a blank base.
        set => _defaultBaseUrl = string.IsNullOrWhiteSpace(value) ? TelegramUrl : value;
    }

    public TelegramBotApi(HttpClient http = null, string baseUrl = null)
    {
        // A passed-in client keeps its own timeout; only the fallback client gets 15 seconds.
        // GetUpdatesAsync's timeoutSeconds has to stay below the client's timeout, otherwise
        // PostAsync reports the long poll as "vaqt tugadi".
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Trailing slashes are trimmed so that PostAsync's "{base}/bot..." pattern never produces
        // a double slash when the configured base ends in '/'.
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
    }

    /// <summary>
    /// Kanalga zip fayl yuboradi (<c>sendDocument</c>, multipart/form-data).
    /// </summary>
    public async Task SendDocumentAsync(string token, string chatId, string filePath,
        string caption, CancellationToken ct = default)
    {
        // Token and chat id are checked before the file is read or the network is touched, so a
        // malformed value fails fast with a readable message.
        if (!TelegramSecrets.IsValidToken(token))
            throw new TelegramSendException("Bot tokeni noto'g'ri formatda (BotFather bergan tokenni to'liq nusxalang).");
        if (!TelegramSecrets.IsValidChatId(chatId))
            throw new TelegramSendException("Oluvchi noto'g'ri tanlangan.");

        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(chatId.Trim()), "chat_id");
        content.Add(new StringContent(caption), "caption");
        // The whole file is read into memory before upload; a missing or locked file surfaces as
        // the file API's own exception, not as TelegramSendException.
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // Only the file name, not the local path, is sent as the part's file name.
        content.Add(file, "document", Path.GetFileName(filePath));
        // ReadOkAsync disposes the response and throws unless both the HTTP status and Telegram's
        // ok flag report success; the parsed reply is not needed here.
        await ReadOkAsync(await PostAsync(token, "sendDocument", content, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    /// <exception cref="TelegramSendException">Yuborib bo'lmadi (foydalanuvchiga tarjima qilingan xato).</exception>
    public async Task SendMessageAsync(string token, string chatId, string html, CancellationToken ct = default)
    {
        if (!TelegramSecrets.IsValidToken(token))
            throw new TelegramSendException("Bot tokeni noto'g'ri formatda (BotFather bergan tokenni to'liq nusxalang).");
        if (!TelegramSecrets.IsValidChatId(chatId))
            throw new TelegramSendException("Kanal noto'g'ri: @kanal_nomi yoki -100... ko'rinishidagi ID kiriting.");

        // The chat id is trimmed here, while the token is trimmed in PostAsync.
        await ReadOkAsync(await PostAsync(token, "sendMessage", JsonContent.Create(
                new { chat_id = chatId.Trim(), text = html, parse_mode = "HTML", disable_web_page_preview = true }),
            ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Bot bilan suhbatlashgan odamlar — faqat SHAXSIY chatlar, oxirgi
    /// <c>getUpdates</c> javobidan (eng ko'pi 100 ta). Eng oxirgisi ro'yxat
    /// boshida, har bir chat bir marta.
    /// </summary>
    public async Task<List<Chat>> GetRecentPrivateChatsAsync(string token, CancellationToken ct = default)
    {
        if (!TelegramSecrets.IsValidToken(token))
            throw new TelegramSendException("Bot tokeni noto'g'ri formatda.");
        // This call uses PostAsync directly instead of ReadOkAsync so that it can read the raw
        // body itself and give a 409 its own wording.
        var response = await PostAsync(token, "getUpdates",
            JsonContent.Create(new { limit = 100, allowed_updates = new[] { "message" } }), ct).ConfigureAwait(false);
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string desc = null;
                // The description is best-effort: if the body is not JSON or lacks the key, desc
                // stays null and Explain falls back to the status code number.
                try { desc = JsonDocument.Parse(body).RootElement.GetProperty("description").GetString(); }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
                if (response.StatusCode == HttpStatusCode.Conflict)
                    throw new TelegramSendException("Bu bot boshqa tizimga (webhook) ulangan. Hisobot uchun alohida bot oching yoki chat ID'ni qo'lda kiriting.");
                throw new TelegramSendException(Explain(response.StatusCode, desc));
            }
            var list = new List<Chat>();
            try
            {
                // A missing or non-array result, or a property of the wrong kind, throws one of
                // the caught exception types and ends as the single "javob tushunarsiz" error.
                var el = JsonDocument.Parse(body).RootElement.GetProperty("result");
                foreach (var u in el.EnumerateArray())
                {
                    // Updates without a message or chat are skipped, and the type check below
                    // drops every chat that is not private.
                    if (!u.TryGetProperty("message", out var msg) || !msg.TryGetProperty("chat", out var chat)) continue;
                    if (chat.GetProperty("type").GetString() != "private") continue;
                    // Missing name fields read as empty strings, so the title below can be
                    // concatenated without null checks.
                    string Name(string n) => chat.TryGetProperty(n, out var v) ? (v.GetString() ?? "") : "";
                    string id = chat.GetProperty("id").GetInt64().ToString(CultureInfo.InvariantCulture);
                    string title = (Name("first_name") + " " + Name("last_name")).Trim();
                    var user = Name("username");
                    // Example: first_name "First", no last_name and username "u" give "First
                    // (@u)"; with no names at all the result is "@u", and with nothing at all the
                    // id becomes the title.
                    if (user.Length > 0) title = title.Length > 0 ? title + " (@" + user + ")" : "@" + user;
                    // Updates are processed oldest first, so removing any earlier entry for this
                    // id and inserting at index 0 keeps each chat once, placed by its newest
                    // message, with the newest chat first.
                    list.RemoveAll(c => c.Id == id);
                    list.Insert(0, new Chat(id, title.Length > 0 ? title : id));
                }
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new TelegramSendException("Telegram javobi tushunarsiz.");
            }
            return list;
        }
    }

    /// <summary>
    /// Buyurtma boti uchun yangilanishlar (<c>getUpdates</c>, long polling): faqat xabar va tugma
    /// bosishlari, <paramref name="offset"/> dan boshlab. Boshqa turdagi yangilanish ChatType
    /// bo'sh holda qaytadi (faqat offset uchun).
    /// </summary>
    public async Task<List<BotIncoming>> GetUpdatesAsync(string token, long offset, int timeoutSeconds,
        CancellationToken ct = default)
    {
        // CallAsync validates the token and throws on any non-ok reply, so only a successful
        // result reaches the parse below; offset and timeout are passed through unchanged.
        var result = await CallAsync(token, "getUpdates", JsonContent.Create(new
        {
            offset,
            timeout = timeoutSeconds,
            allowed_updates = new[] { "message", "callback_query" }
        }), ct).ConfigureAwait(false);
        try
        {
            // Every update maps to one BotIncoming, even one without a chat, so the caller still
            // sees each update_id when it advances the offset. A parse failure in any single
            // update fails the whole batch.
            return result.EnumerateArray().Select(Incoming).ToList();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new TelegramSendException("Telegram javobi tushunarsiz.");
        }
    }

    /// <summary>
    /// Obj returns a default element (ValueKind Undefined) and Str returns null when the parent is
    /// not an object or lacks the key, so lookups can be chained through absent parts. Values read
    /// with GetProperty (update_id, chat id, from id, latitude, longitude) must be present;
    /// otherwise the exception reaches GetUpdatesAsync's catch.
    /// </summary>
    private static BotIncoming Incoming(JsonElement u)
    {
        long updateId = u.GetProperty("update_id").GetInt64();
        static string Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static JsonElement Obj(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
        // A button press carries its message (chat and id) inside; a message is the update itself.
        var cq = Obj(u, "callback_query");
        var msg = cq.ValueKind == JsonValueKind.Object ? Obj(cq, "message") : Obj(u, "message");
        var chat = Obj(msg, "chat");
        // With no chat object, for example an update of another kind, a placeholder with chat 0
        // and an empty type is returned that still carries updateId.
        if (chat.ValueKind != JsonValueKind.Object) return new BotIncoming(updateId, 0, "", 0, "");
        // For a press, the sender comes from the callback itself (the person who pressed) rather
        // than from the attached message.
        var from = cq.ValueKind == JsonValueKind.Object ? Obj(cq, "from") : Obj(msg, "from");
        var location = Obj(msg, "location");
        // Text is forced to null for presses so that the attached message's text is not read as
        // typed input; for a press, MessageId names the message whose buttons were pressed.
        return new BotIncoming(
            updateId,
            chat.GetProperty("id").GetInt64(),
            Str(chat, "type") ?? "",
            from.ValueKind == JsonValueKind.Object ? from.GetProperty("id").GetInt64() : 0,
            Str(from, "first_name") ?? "",
            Text: cq.ValueKind == JsonValueKind.Object ? null : Str(msg, "text"),
            ContactPhone: Str(Obj(msg, "contact"), "phone_number"),
            Latitude: location.ValueKind == JsonValueKind.Object ? location.GetProperty("latitude").GetDouble() : null,
            Longitude: location.ValueKind == JsonValueKind.Object ? location.GetProperty("longitude").GetDouble() : null,
            CallbackId: Str(cq, "id"),
            CallbackData: Str(cq, "data"),
            MessageId: msg.TryGetProperty("message_id", out var mid) ? mid.GetInt32() : null,
            WebAppData: Str(Obj(msg, "web_app_data"), "data"));
    }

    /// <summary>
    /// Buyurtma botining bitta chiquvchi amalini bajaradi: matn yoki rasm yuborish, matn yoki
    /// tugmalarni tahrirlash, tugma bosishga javob, xabarni o'chirish.
    /// </summary>
    /// <exception cref="TelegramSendException">Telegram rad etdi yoki ulanib bo'lmadi.</exception>
    public Task SendAsync(string token, BotOutgoing message, CancellationToken ct = default)
    {
        // reply_markup is left out when null: an edit without it takes the buttons away.
        Dictionary<string, object> Payload(long chatId, object markup, params (string Key, object Value)[] fields)
        {
            // Fields are copied in order, so a repeated key keeps its last value.
            var p = new Dictionary<string, object> { ["chat_id"] = chatId };
            foreach (var (k, v) in fields) p[k] = v;
            if (markup is not null) p["reply_markup"] = markup;
            return p;
        }
        // Each outgoing kind maps to one Bot API method and returns CallAsync's task, so its
        // failures surface when awaited; an unknown kind instead throws synchronously from
        // SendAsync itself.
        return message switch
        {
            BotSendText t => CallAsync(token, "sendMessage", JsonContent.Create(Payload(t.ChatId, t.Markup,
                ("text", t.Html), ("parse_mode", "HTML"), ("disable_web_page_preview", true))), ct),
            BotSendPhoto p => CallAsync(token, "sendPhoto", PhotoContent(p), ct),
            BotEditText e => CallAsync(token, "editMessageText", JsonContent.Create(Payload(e.ChatId, e.Markup,
                ("message_id", e.MessageId), ("text", e.Html), ("parse_mode", "HTML"), ("disable_web_page_preview", true))), ct),
            BotEditMarkup m => CallAsync(token, "editMessageReplyMarkup", JsonContent.Create(Payload(m.ChatId, m.Markup,
                ("message_id", m.MessageId))), ct),
            // A press without an id (never from Telegram) has nothing to answer.
            BotAnswerCallback { CallbackId: null } => Task.CompletedTask,
            BotAnswerCallback a => CallAsync(token, "answerCallbackQuery", JsonContent.Create(new Dictionary<string, object>
            {
                ["callback_query_id"] = a.CallbackId,
                ["text"] = a.Text ?? "",
                ["show_alert"] = a.ShowAlert
            }), ct),
            BotDelete d => CallAsync(token, "deleteMessage", JsonContent.Create(Payload(d.ChatId, null,
                ("message_id", d.MessageId))), ct),
            _ => throw new ArgumentException("Noma'lum bot amali: " + message.GetType().Name, nameof(message))
        };
    }

    /// <summary>sendPhoto: the picture goes as a file in multipart/form-data, the buttons as JSON text.</summary>
    private static MultipartFormDataContent PhotoContent(BotSendPhoto p)
    {
        // Invariant formatting keeps a negative channel id as a plain '-' followed by digits.
        var content = new MultipartFormDataContent
        {
            { new StringContent(p.ChatId.ToString(CultureInfo.InvariantCulture)), "chat_id" },
            { new StringContent(p.CaptionHtml), "caption" },
            { new StringContent("HTML"), "parse_mode" }
        };
        // Multipart fields are plain text, so the markup is serialized to JSON here with default
        // serializer options, which keep its property names as declared.
        if (p.Markup is not null) content.Add(new StringContent(JsonSerializer.Serialize(p.Markup)), "reply_markup");
        var photo = new ByteArrayContent(p.Photo);
        photo.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        // The bytes are always labelled image/jpeg under a fixed file name.
        content.Add(photo, "photo", "photo.jpg");
        return content;
    }

    /// <summary>
    /// One Bot API call; returns <c>result</c>. Failures become <see cref="TelegramSendException"/>
    /// with the same user-facing texts as the channel messages.
    /// </summary>
    private async Task<JsonElement> CallAsync(string token, string method, HttpContent content, CancellationToken ct)
    {
        // The content is disposed whether the call succeeds or fails, including when the token
        // check throws before any request is sent.
        using (content)
        {
            if (!TelegramSecrets.IsValidToken(token))
                throw new TelegramSendException("Bot tokeni noto'g'ri formatda.");
            // Passing the conflict text gives a 409 from getUpdates or from any send the order-bot
            // wording instead of Explain's generic text.
            var reply = await ReadOkAsync(await PostAsync(token, method, content, ct).ConfigureAwait(false), ct,
                "Bu bot boshqa tizimga (webhook) ulangan. Buyurtma uchun alohida bot oching.").ConfigureAwait(false);
            // Result is undefined when the reply had no result field; GetUpdatesAsync's
            // EnumerateArray then throws InvalidOperationException, which it maps to "javob
            // tushunarsiz".
            return reply.Result;
        }
    }

    /// <summary>Posts one Bot API call; a network failure or a timeout becomes <see cref="TelegramSendException"/>.</summary>
    private async Task<HttpResponseMessage> PostAsync(string token, string method, HttpContent content, CancellationToken ct)
    {
        try
        {
            // Example: method sendMessage yields "{base}/bot{token}/sendMessage"; trimming lets a
            // token pasted with surrounding spaces still form a valid path.
            return await _http.PostAsync($"{_baseUrl}/bot{token.Trim()}/{method}", content, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new TelegramSendException("Telegram'ga ulanib bo'lmadi (internetni tekshiring).");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation requested through ct is left to propagate; a TaskCanceledException
            // without it comes from the client's timeout and becomes a user-facing text.
            throw new TelegramSendException("Telegram javob bermadi (vaqt tugadi).");
        }
    }

    /// <summary>
    /// Telegram's reply to a call that must succeed; anything else becomes
    /// <see cref="TelegramSendException"/> with a user-facing text (<paramref name="conflict"/>, when
    /// given, for a 409).
    /// </summary>
    private static async Task<TgResponse> ReadOkAsync(HttpResponseMessage response, CancellationToken ct, string conflict = null)
    {
        using (response)
        {
            TgResponse body = null;
            // A body that is not JSON leaves body null, and the checks below then build the error
            // from the status code alone.
            try { body = await response.Content.ReadFromJsonAsync<TgResponse>(Json, ct).ConfigureAwait(false); }
            catch (JsonException) { }

            // Both conditions are required: a 200 with ok false falls through to the throws, and
            // so does an error status with a readable body.
            if (response.IsSuccessStatusCode && (body?.Ok ?? false)) return body;
            if (conflict != null && response.StatusCode == HttpStatusCode.Conflict)
                throw new TelegramSendException(conflict);
            // RetryAfter is filled only when Telegram sent retry_after, typically with a 429; the
            // caller can wait that many seconds before retrying.
            throw new TelegramSendException(
                Explain(response.StatusCode, body?.Description), body?.Parameters?.RetryAfter);
        }
    }

    /// <summary>Telegram javobi (<c>ok</c>, <c>description</c>, <c>parameters</c>).</summary>
    private sealed class TgResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement so each caller reads result in its own shape: an array for
        /// getUpdates, ignored for sends.
        /// </summary>
        public JsonElement Result { get; set; }
        public string Description { get; set; }
        public TgParameters Parameters { get; set; }
    }

    private sealed class TgParameters
    {
        [JsonPropertyName("retry_after")] public int? RetryAfter { get; set; }
    }

    /// <summary>Bir suhbatdosh — chat ID (yuborish uchun) va foydalanuvchiga ko'rinadigan nom.</summary>
    public sealed record Chat(string Id, string Title);

    /// <summary>
    /// 401 and 404 are both treated as a bad or revoked token. A 400 gets the chat-not-found text
    /// only when the description says so; otherwise it falls to the default, which shows Telegram's
    /// description or, when that is blank, the bare number, e.g. "Telegram xatosi: 502".
    /// </summary>
    private static string Explain(HttpStatusCode code, string description)
    {
        var d = description ?? "";
        return code switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.NotFound => "Bot tokeni noto'g'ri yoki bekor qilingan.",
            HttpStatusCode.Forbidden => "Bot kanalga xabar yoza olmaydi: botni kanalga ADMIN qilib qo'shing (\"Post messages\" huquqi bilan).",
            HttpStatusCode.BadRequest when d.Contains("chat not found", StringComparison.OrdinalIgnoreCase)
                => "Kanal topilmadi: nomini tekshiring, bot kanalga qo'shilgan bo'lishi kerak.",
            HttpStatusCode.TooManyRequests => "Telegram juda ko'p xabar deb chekladi — biroz kutib qayta yuboriladi.",
            _ => "Telegram xatosi: " + (string.IsNullOrWhiteSpace(d) ? ((int)code).ToString(CultureInfo.InvariantCulture) : d),
        };
    }
}

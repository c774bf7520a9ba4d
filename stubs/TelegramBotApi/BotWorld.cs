// Stand-in for the Telegram Bot API: the state behind it. Bots (tokens), users with their private
// chats, channels, messages with per-chat ids, uploaded files, each bot's update queue and the
// answers to button presses. The Bot API methods the program calls work on it (Call and
// GetUpdatesAsync); a test or a person acts as a Telegram user through the other public members.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApiStub;

/// <summary>An error answered the way the Bot API does: ok=false, error_code, description.</summary>
public sealed class BotApiError(int code, string description, int? retryAfter = null) : Exception(description)
{
    public int Code => code;
    public int? RetryAfter => retryAfter;
    public static BotApiError Bad(string what) => new(400, "Bad Request: " + what);
}

public sealed partial class BotWorld
{
    private sealed class Bot
    {
        public long Id;
        public string Token = "", Username = "";
        public readonly Dictionary<long, Chat> Private = new();
        public readonly HashSet<long> BlockedBy = new();
        public readonly List<JsonObject> Updates = new();
        public long LastUpdateId;
        public HashSet<string>? Allowed;
        public int PollGeneration;
        public TaskCompletionSource Changed = NewSignal();
        public readonly Dictionary<string, bool> Callbacks = new(); // id → answered
        public readonly List<JsonObject> Answers = new();
        public JsonObject User => new() { ["id"] = Id, ["is_bot"] = true, ["first_name"] = Username, ["username"] = Username };
    }

    private sealed class Chat
    {
        public JsonObject Info = new();
        public readonly List<JsonObject> Messages = new();
        public int LastMessageId;
        public readonly HashSet<long> Admins = new();   // bots that may post in a channel
        public readonly Queue<DateTime> Sent = new();   // bot messages of the last minute (channel limit)
        public JsonObject? ReplyKeyboard;              // the keyboard a private chat shows now
        public long Id => Num(Info["id"]);
        public bool IsPrivate => (string?)Info["type"] == "private";
    }

    private sealed record StoredFile(byte[] Data, string Name, string Mime, string UniqueId);

    /// <summary>A group or channel takes at most this many bot messages a minute.</summary>
    public const int ChannelLimitPerMinute = 20;

    private readonly object _gate = new();
    private readonly Dictionary<string, Bot> _bots = new();
    private readonly Dictionary<long, Chat> _channels = new();
    private readonly Dictionary<long, JsonObject> _users = new();
    private readonly Dictionary<string, StoredFile> _files = new();
    private long _nextChannel = 1_000_000_001;

    [GeneratedRegex(@"^(\d{5,12}):[A-Za-z0-9_-]{30,50}$")]
    private static partial Regex TokenFormat();

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>An integer field, whatever number type the node was made with.</summary>
    private static long Num(JsonNode? n) => n == null ? 0 : long.Parse(n.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string RandomId(int length) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(length)).Replace('+', '-').Replace('/', '_')[..length];

    // ---------- the test / person side ----------

    /// <summary>Registers a bot (as BotFather would) and returns {id, token, username}.</summary>
    public JsonObject CreateBot(string? token = null, string? username = null)
    {
        lock (_gate)
        {
            if (token != null && !TokenFormat().IsMatch(token)) throw new ArgumentException("token format is 123456789:secret (30-50 characters)");
            token ??= RandomNumberGenerator.GetInt32(100_000_000, int.MaxValue) + ":" + RandomId(35);
            if (!_bots.TryGetValue(token, out var bot))
            {
                bot = new Bot { Id = long.Parse(TokenFormat().Match(token).Groups[1].Value), Token = token };
                bot.Username = username ?? "test" + (_bots.Count + 1) + "_bot";
                _bots[token] = bot;
            }
            return new JsonObject { ["id"] = bot.Id, ["token"] = bot.Token, ["username"] = bot.Username };
        }
    }

    /// <summary>Makes a channel with the given bots as admins; returns its chat (id -100…).</summary>
    public JsonObject CreateChannel(string title, string? username = null, params string[] adminTokens)
    {
        lock (_gate)
        {
            var chat = new Chat { Info = new JsonObject { ["id"] = -1_000_000_000_000 - _nextChannel++, ["type"] = "channel", ["title"] = title } };
            if (!string.IsNullOrWhiteSpace(username)) chat.Info["username"] = username.TrimStart('@');
            foreach (var t in adminTokens) chat.Admins.Add(BotOf(t).Id);
            _channels[chat.Id] = chat;
            return chat.Info.DeepClone().AsObject();
        }
    }

    /// <summary>The user writes a text message (e.g. /start) to the bot.</summary>
    public JsonObject UserMessage(string token, long userId, string text, string? firstName = null, string? lastName = null, string? username = null)
        => UserPost(token, userId, firstName, lastName, username, m => m["text"] = text);

    /// <summary>The user shares a phone number (the request_contact button).</summary>
    public JsonObject UserContact(string token, long userId, string phoneNumber, string? firstName = null)
        => UserPost(token, userId, firstName, null, null, m => m["contact"] = new JsonObject
        {
            ["phone_number"] = phoneNumber, ["first_name"] = m["from"]!["first_name"]!.DeepClone(), ["user_id"] = userId,
        });

    /// <summary>The user shares a location (the request_location button).</summary>
    public JsonObject UserLocation(string token, long userId, double latitude, double longitude)
        => UserPost(token, userId, null, null, null, m => m["location"] = new JsonObject { ["latitude"] = latitude, ["longitude"] = longitude });

    /// <summary>The user's web app (opened from a web_app keyboard button) sends its data.</summary>
    public JsonObject UserWebAppData(string token, long userId, string data, string? buttonText = null)
    {
        lock (_gate)
        {
            var bot = BotOf(token);
            var buttons = bot.Private.TryGetValue(userId, out var chat) ? chat.ReplyKeyboard?["keyboard"]?.AsArray()
                .SelectMany(r => r!.AsArray()).OfType<JsonObject>().Where(b => b["web_app"] != null).ToList() : null;
            var button = buttons?.FirstOrDefault(b => buttonText == null || (string?)b["text"] == buttonText)
                ?? throw new ArgumentException("the chat shows no web_app keyboard button" + (buttonText == null ? "" : " \"" + buttonText + "\""));
            return UserPost(token, userId, null, null, null, m => m["web_app_data"] = new JsonObject
            {
                ["data"] = data, ["button_text"] = button["text"]!.DeepClone(),
            });
        }
    }

    /// <summary>The user presses an inline button of a bot message; returns the callback_query update.</summary>
    public JsonObject PressButton(string token, long userId, int messageId, string callbackData)
    {
        lock (_gate)
        {
            var bot = BotOf(token);
            var msg = bot.Private.TryGetValue(userId, out var chat) ? chat.Messages.FirstOrDefault(m => Num(m["message_id"]) == messageId) : null;
            if (msg == null || Num(msg["from"]?["id"]) != bot.Id) throw new ArgumentException("no bot message " + messageId + " in this user's chat");
            var pressed = msg["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(r => r!.AsArray())
                .Any(b => (string?)b!["callback_data"] == callbackData) ?? false;
            if (!pressed) throw new ArgumentException("message " + messageId + " has no button with callback_data \"" + callbackData + "\"");
            var id = RandomNumberGenerator.GetInt32(1, int.MaxValue) + "" + RandomNumberGenerator.GetInt32(100_000, 999_999);
            bot.Callbacks[id] = false;
            return Enqueue(bot, "callback_query", new JsonObject
            {
                ["id"] = id, ["from"] = _users[userId].DeepClone(), ["message"] = ForBot(msg),
                ["chat_instance"] = (bot.Id ^ userId).ToString(), ["data"] = callbackData,
            });
        }
    }

    /// <summary>The user blocks the bot: later sends to him fail with 403.</summary>
    public void BlockBot(string token, long userId)
    {
        lock (_gate) BotOf(token).BlockedBy.Add(userId);
    }

    /// <summary>Everything in a chat as the bot sees it (private chat with userId, or a channel by id/@name), oldest first.</summary>
    public List<JsonObject> Messages(string token, string chatId)
    {
        lock (_gate)
            return FindChat(BotOf(token), chatId)?.Messages.Select(m => m.DeepClone().AsObject()).ToList() ?? new();
    }

    /// <summary>The bot's answers to button presses (answerCallbackQuery), oldest first.</summary>
    public List<JsonObject> CallbackAnswers(string token)
    {
        lock (_gate) return BotOf(token).Answers.Select(a => a.DeepClone().AsObject()).ToList();
    }

    public byte[]? FileBytes(string fileId)
    {
        lock (_gate) return _files.TryGetValue(fileId, out var f) ? f.Data : null;
    }

    private Bot BotOf(string token) => _bots.TryGetValue(token, out var b) ? b : throw new ArgumentException("unknown bot token");

    private JsonObject UserPost(string token, long userId, string? firstName, string? lastName, string? username, Action<JsonObject> fill)
    {
        if (userId <= 0) throw new ArgumentException("a user id is positive");
        lock (_gate)
        {
            var bot = BotOf(token);
            if (!_users.TryGetValue(userId, out var user))
                _users[userId] = user = new JsonObject { ["id"] = userId, ["is_bot"] = false, ["first_name"] = firstName ?? "Test" };
            if (firstName != null) user["first_name"] = firstName;
            if (lastName != null) user["last_name"] = lastName;
            if (username != null) user["username"] = username;
            bot.BlockedBy.Remove(userId); // writing to a bot unblocks it
            if (!bot.Private.TryGetValue(userId, out var chat)) bot.Private[userId] = chat = new Chat();
            chat.Info = new JsonObject { ["id"] = userId, ["type"] = "private" };
            foreach (var k in new[] { "first_name", "last_name", "username" })
                if (user[k] != null) chat.Info[k] = user[k]!.DeepClone();
            var msg = new JsonObject
            {
                ["message_id"] = ++chat.LastMessageId, ["from"] = user.DeepClone(), ["chat"] = chat.Info.DeepClone(), ["date"] = Now,
            };
            fill(msg);
            chat.Messages.Add(msg);
            return Enqueue(bot, "message", msg.DeepClone().AsObject());
        }
    }

    private static JsonObject Enqueue(Bot bot, string kind, JsonObject body)
    {
        var update = new JsonObject { ["update_id"] = ++bot.LastUpdateId, [kind] = body };
        bot.Updates.Add(update);
        Wake(bot);
        return update.DeepClone().AsObject();
    }

    private static void Wake(Bot bot)
    {
        var signal = bot.Changed;
        bot.Changed = NewSignal();
        signal.TrySetResult();
    }

    // ---------- the Bot API ----------

    private Bot Auth(string token)
    {
        // A token of the wrong shape is a path Telegram does not know; a well-formed unknown one is refused.
        if (!TokenFormat().IsMatch(token)) throw new BotApiError(404, "Not Found");
        return _bots.TryGetValue(token, out var bot) ? bot : throw new BotApiError(401, "Unauthorized");
    }

    /// <summary>getUpdates: offset confirms (drops) older updates, a negative one keeps the last N;
    /// timeout long-polls; allowed_updates is kept until changed. A newer poll ends an older one with 409.</summary>
    public async Task<JsonNode> GetUpdatesAsync(string token, BotParams p, CancellationToken ct)
    {
        Bot bot;
        int generation;
        var offset = p.Long("offset") ?? 0;
        var limit = Math.Clamp(p.Int("limit") ?? 100, 1, 100);
        var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(p.Int("timeout") ?? 0, 0, 50));
        lock (_gate)
        {
            bot = Auth(token);
            if (p.Json("allowed_updates") is JsonArray allowed)
                bot.Allowed = allowed.Count == 0 ? null : allowed.Select(a => (string)a!).ToHashSet();
            if (offset > 0) bot.Updates.RemoveAll(u => Num(u["update_id"]) < offset);
            else if (offset < 0) bot.Updates.RemoveRange(0, Math.Max(0, bot.Updates.Count + (int)Math.Max(offset, -100)));
            generation = ++bot.PollGeneration;
            Wake(bot);
        }
        while (true)
        {
            Task signal;
            lock (_gate)
            {
                if (bot.PollGeneration != generation)
                    throw new BotApiError(409, "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running");
                var ready = bot.Updates.Where(u => bot.Allowed == null || u.Any(kv => bot.Allowed.Contains(kv.Key)))
                    .Take(limit).Select(u => u.DeepClone()).ToArray();
                if (ready.Length > 0 || DateTime.UtcNow >= deadline) return new JsonArray(ready);
                signal = bot.Changed.Task;
            }
            var wait = deadline - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.WhenAny(signal, Task.Delay(wait, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>Every other method: sendMessage, sendPhoto, sendDocument, editMessageText,
    /// editMessageReplyMarkup, deleteMessage, answerCallbackQuery (names in any case).</summary>
    public JsonNode Call(string token, string method, BotParams p)
    {
        lock (_gate)
        {
            var bot = Auth(token);
            switch (method.ToLowerInvariant())
            {
                case "sendmessage":
                {
                    var chat = WritableChat(bot, p);
                    var text = Format(p.Str("text") ?? "", p.Str("parse_mode"));
                    if (text.Trim().Length == 0) throw BotApiError.Bad("message text is empty");
                    if (text.Length > 4096) throw BotApiError.Bad("message is too long");
                    return Post(bot, chat, Markup(p), m => m["text"] = text);
                }
                case "sendphoto":
                case "senddocument":
                {
                    var photo = method.Equals("sendphoto", StringComparison.OrdinalIgnoreCase);
                    var chat = WritableChat(bot, p);
                    var caption = Format(p.Str("caption") ?? "", p.Str("parse_mode"));
                    if (caption.Length > 1024) throw BotApiError.Bad("message caption is too long");
                    var markup = Markup(p);
                    var (id, file) = InputFile(p, photo ? "photo" : "document");
                    return Post(bot, chat, markup, m =>
                    {
                        // Only one size is listed here, the upload as it came, with its own
                        // file_id; Telegram instead returns an array of several scaled sizes of
                        // the photo.
                        if (photo) m["photo"] = new JsonArray(PhotoSize(id, file));
                        else m["document"] = new JsonObject
                        {
                            ["file_name"] = file.Name, ["mime_type"] = file.Mime, ["file_id"] = id,
                            ["file_unique_id"] = file.UniqueId, ["file_size"] = file.Data.Length,
                        };
                        if (caption.Length > 0) m["caption"] = caption;
                    });
                }
                case "editmessagetext":
                case "editmessagereplymarkup":
                {
                    var chat = WritableChat(bot, p);
                    var msg = MessageOf(chat, p, "message to edit not found");
                    if (Num(msg["from"]?["id"]) != bot.Id && msg["sender_chat"] == null)
                        throw BotApiError.Bad("message can't be edited");
                    var markup = Markup(p);
                    if (markup != null && markup["inline_keyboard"] == null) throw BotApiError.Bad("inline keyboard expected");
                    var text = (string?)msg["text"];
                    if (method.Equals("editmessagetext", StringComparison.OrdinalIgnoreCase))
                    {
                        if (text == null) throw BotApiError.Bad("there is no text in the message to edit");
                        text = Format(p.Str("text") ?? "", p.Str("parse_mode"));
                        if (text.Trim().Length == 0) throw BotApiError.Bad("message text is empty");
                        if (text.Length > 4096) throw BotApiError.Bad("message is too long");
                    }
                    // Leaving out reply_markup removes the inline keyboard, as in Telegram.
                    if (text == (string?)msg["text"] && JsonNode.DeepEquals(markup, msg["reply_markup"]))
                        throw BotApiError.Bad("message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
                    if (text != null) msg["text"] = text;
                    if (markup != null) msg["reply_markup"] = markup; else msg.Remove("reply_markup");
                    msg["edit_date"] = Now;
                    return ForBot(msg);
                }
                case "deletemessage":
                {
                    var chat = FindChat(bot, p.Str("chat_id")) ?? throw BotApiError.Bad("chat not found");
                    // Neither the message's age nor the bot's rights are checked here; Telegram
                    // refuses to delete a message older than 48 hours and, in a channel, needs the
                    // bot to have the right to delete messages.
                    chat.Messages.Remove(MessageOf(chat, p, "message to delete not found"));
                    return true;
                }
                case "answercallbackquery":
                {
                    var id = p.Str("callback_query_id") ?? "";
                    // Here an unanswered id stays valid for as long as the stub runs, and the text
                    // length is not checked; Telegram refuses a query answered too late and takes
                    // at most 200 characters of text.
                    if (!bot.Callbacks.TryGetValue(id, out var answered) || answered)
                        throw BotApiError.Bad("query is too old and response timeout expired or query ID is invalid");
                    bot.Callbacks[id] = true;
                    bot.Answers.Add(new JsonObject
                    {
                        ["callback_query_id"] = id, ["text"] = p.Str("text"), ["show_alert"] = p.Bool("show_alert"),
                    });
                    return true;
                }
                default:
                    throw new BotApiError(404, "Not Found");
            }
        }
    }

    private Chat? FindChat(Bot bot, string? chatId)
    {
        chatId = chatId?.Trim() ?? "";
        if (chatId.StartsWith('@'))
            return _channels.Values.FirstOrDefault(c => string.Equals((string?)c.Info["username"], chatId[1..], StringComparison.OrdinalIgnoreCase));
        if (!long.TryParse(chatId, out var id)) return null;
        return id < 0 ? _channels.GetValueOrDefault(id) : bot.Private.GetValueOrDefault(id);
    }

    /// <summary>The chat the bot may write to, or Telegram's refusal.</summary>
    private Chat WritableChat(Bot bot, BotParams p)
    {
        var raw = p.Str("chat_id");
        if (string.IsNullOrWhiteSpace(raw)) throw BotApiError.Bad("chat_id is empty");
        var chat = FindChat(bot, raw);
        if (chat == null)
        {
            if (long.TryParse(raw, out var uid) && _users.ContainsKey(uid))
                throw new BotApiError(403, "Forbidden: bot can't initiate conversation with a user");
            throw BotApiError.Bad("chat not found");
        }
        if (chat.IsPrivate && bot.BlockedBy.Contains(chat.Id)) throw new BotApiError(403, "Forbidden: bot was blocked by the user");
        if (!chat.IsPrivate && !chat.Admins.Contains(bot.Id)) throw new BotApiError(403, "Forbidden: bot is not a member of the channel chat");
        return chat;
    }

    private static JsonObject MessageOf(Chat chat, BotParams p, string notFound)
    {
        var id = p.Long("message_id") ?? throw BotApiError.Bad("message identifier is not specified");
        return chat.Messages.FirstOrDefault(m => Num(m["message_id"]) == id) ?? throw BotApiError.Bad(notFound);
    }

    private static JsonNode Post(Bot bot, Chat chat, JsonObject? markup, Action<JsonObject> fill)
    {
        if (!chat.IsPrivate)
        {
            var now = DateTime.UtcNow;
            while (chat.Sent.Count > 0 && now - chat.Sent.Peek() >= TimeSpan.FromMinutes(1)) chat.Sent.Dequeue();
            if (chat.Sent.Count >= ChannelLimitPerMinute)
            {
                var wait = (int)Math.Ceiling((chat.Sent.Peek().AddMinutes(1) - now).TotalSeconds);
                throw new BotApiError(429, "Too Many Requests: retry after " + wait, wait);
            }
            chat.Sent.Enqueue(now);
        }
        var msg = new JsonObject { ["message_id"] = ++chat.LastMessageId };
        if (chat.IsPrivate) msg["from"] = bot.User; else msg["sender_chat"] = chat.Info.DeepClone();
        msg["chat"] = chat.Info.DeepClone();
        msg["date"] = Now;
        fill(msg);
        if (markup != null) msg["reply_markup"] = markup;
        if (markup?["keyboard"] != null) chat.ReplyKeyboard = markup;
        else if (markup?["remove_keyboard"] != null) chat.ReplyKeyboard = null;
        chat.Messages.Add(msg);
        return ForBot(msg);
    }

    /// <summary>The message as the Bot API returns it: a reply keyboard is not part of it, an inline one is.</summary>
    private static JsonObject ForBot(JsonObject msg)
    {
        var copy = msg.DeepClone().AsObject();
        if (copy["reply_markup"]?["inline_keyboard"] == null) copy.Remove("reply_markup");
        return copy;
    }

    private (string Id, StoredFile File) InputFile(BotParams p, string field)
    {
        if (p.File(field) is { } upload)
        {
            // No size limit is checked here; Telegram takes photos of at most 10 MB and other
            // uploaded files of at most 50 MB.
            if (upload.Data.Length == 0) throw BotApiError.Bad("file must be non-empty");
            if (field == "photo" && ImageSize(upload.Data) == null) throw BotApiError.Bad("IMAGE_PROCESS_FAILED");
            var file = new StoredFile(upload.Data, upload.Name, upload.Mime, RandomId(16));
            var id = RandomId(48);
            _files[id] = file;
            return (id, file);
        }
        var given = p.Str(field);
        if (string.IsNullOrEmpty(given)) throw BotApiError.Bad("there is no " + field + " in the request");
        // Only files sent here before can be named again; URLs are not fetched.
        return _files.TryGetValue(given, out var known) ? (given, known) : throw BotApiError.Bad("wrong file identifier/HTTP URL specified");
    }

    private static JsonObject PhotoSize(string id, StoredFile file)
    {
        var (w, h) = ImageSize(file.Data) ?? (0, 0);
        return new JsonObject { ["file_id"] = id, ["file_unique_id"] = file.UniqueId, ["file_size"] = file.Data.Length, ["width"] = w, ["height"] = h };
    }

    /// <summary>Width and height of a PNG or JPEG; null for anything else.</summary>
    private static (int, int)? ImageSize(byte[] d)
    {
        static int ReadBigEndian(byte[] d, int i, int n) { var v = 0; for (var k = 0; k < n; k++) v = (v << 8) | d[i + k]; return v; }
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
            return (ReadBigEndian(d, 16, 4), ReadBigEndian(d, 20, 4));
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
        for (var i = 2; i + 9 < d.Length;)
        {
            if (d[i] != 0xFF) return null;
            var marker = d[i + 1];
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                return (ReadBigEndian(d, i + 7, 2), ReadBigEndian(d, i + 5, 2));
            i += 2 + ReadBigEndian(d, i + 2, 2);
        }
        return null;
    }

    // ---------- text and keyboards ----------

    private static readonly HashSet<string> HtmlTags =
        ["b", "strong", "i", "em", "u", "ins", "s", "strike", "del", "a", "code", "pre", "tg-spoiler", "span", "blockquote", "tg-emoji"];

    /// <summary>The text a chat shows: with parse_mode HTML the tags are checked and dropped and the
    /// entities decoded, as Telegram does; Markdown modes are not offered here.</summary>
    public static string Format(string text, string? parseMode)
    {
        if (string.IsNullOrEmpty(parseMode)) return text;
        if (!parseMode.Equals("HTML", StringComparison.OrdinalIgnoreCase)) throw BotApiError.Bad("unsupported parse_mode");
        var sb = new StringBuilder();
        var open = new Stack<string>();
        string At(int i) => " at byte offset " + Encoding.UTF8.GetByteCount(text.AsSpan(0, i));
        for (var i = 0; i < text.Length;)
        {
            if (text[i] == '<')
            {
                var end = text.IndexOf('>', i);
                if (end < 0) throw BotApiError.Bad("can't parse entities: Unclosed start tag" + At(i));
                var inner = text[(i + 1)..end].Trim();
                if (inner.StartsWith('/'))
                {
                    var name = inner[1..].Trim().ToLowerInvariant();
                    if (open.Count == 0) throw BotApiError.Bad("can't parse entities: Unexpected end tag" + At(i));
                    if (open.Peek() != name)
                        throw BotApiError.Bad($"can't parse entities: Unmatched end tag{At(i)}, expected \"</{open.Peek()}>\", found \"</{name}>\"");
                    open.Pop();
                }
                else
                {
                    var name = inner.Split(' ', 2)[0].ToLowerInvariant();
                    if (!HtmlTags.Contains(name)) throw BotApiError.Bad($"can't parse entities: Unsupported start tag \"{name}\"{At(i)}");
                    open.Push(name);
                }
                i = end + 1;
                continue;
            }
            if (text[i] == '&')
            {
                var semi = text.IndexOf(';', i);
                var entity = semi > i ? text[(i + 1)..semi] : "";
                var decoded = entity switch
                {
                    "lt" => "<", "gt" => ">", "amp" => "&", "quot" => "\"",
                    _ when entity.StartsWith("#x") && int.TryParse(entity[2..], System.Globalization.NumberStyles.HexNumber, null, out var h) => char.ConvertFromUtf32(h),
                    _ when entity.StartsWith('#') && int.TryParse(entity[1..], out var n) => char.ConvertFromUtf32(n),
                    _ => null,
                };
                if (decoded != null) { sb.Append(decoded); i = semi + 1; continue; }
            }
            sb.Append(text[i++]);
        }
        if (open.Count > 0) throw BotApiError.Bad($"can't parse entities: Can't find end tag corresponding to start tag \"{open.Peek()}\"");
        return sb.ToString();
    }

    private static readonly string[] InlineActions =
        ["url", "callback_data", "web_app", "switch_inline_query", "switch_inline_query_current_chat", "copy_text", "login_url", "pay", "callback_game"];

    /// <summary>reply_markup checked as Telegram does: an inline keyboard, a reply keyboard, or its removal.</summary>
    private static JsonObject? Markup(BotParams p)
    {
        var node = p.Json("reply_markup");
        if (node == null) return null;
        if (node is not JsonObject o) throw BotApiError.Bad("can't parse reply keyboard markup JSON object");
        IEnumerable<JsonNode?> Buttons(string field) => o[field] is JsonArray rows && rows.All(r => r is JsonArray)
            ? rows.SelectMany(r => r!.AsArray())
            : throw BotApiError.Bad($"field \"{field}\" of the markup must be an Array of Arrays");
        if (o.ContainsKey("inline_keyboard"))
        {
            foreach (var b in Buttons("inline_keyboard"))
            {
                if (b is not JsonObject button || string.IsNullOrEmpty((string?)button["text"]))
                    throw BotApiError.Bad("can't parse inline keyboard button: Text is empty");
                if (InlineActions.Count(button.ContainsKey) != 1)
                    throw BotApiError.Bad("can't parse inline keyboard button: Text buttons are unallowed in the inline keyboard");
                if (button.ContainsKey("callback_data") && Encoding.UTF8.GetByteCount((string?)button["callback_data"] ?? "") is < 1 or > 64)
                    throw BotApiError.Bad("BUTTON_DATA_INVALID");
                if (button.ContainsKey("web_app") && string.IsNullOrEmpty((string?)button["web_app"]?["url"]))
                    throw BotApiError.Bad("BUTTON_URL_INVALID");
            }
        }
        else if (o.ContainsKey("keyboard"))
        {
            foreach (var b in Buttons("keyboard"))
                if (string.IsNullOrEmpty(b is JsonObject button ? (string?)button["text"] : b?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)b : null))
                    throw BotApiError.Bad("can't parse keyboard button: Text is empty");
        }
        else if (o["remove_keyboard"]?.GetValueKind() != System.Text.Json.JsonValueKind.True && o["force_reply"]?.GetValueKind() != System.Text.Json.JsonValueKind.True)
            throw BotApiError.Bad("can't parse reply keyboard markup JSON object");
        return o.DeepClone().AsObject();
    }
}

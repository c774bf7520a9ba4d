using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Prepares dish photos (<see cref="MenuItem.ImageBase64"/>, dishes not sold by weight) for the
/// menu website as capped-size JPEGs flattened on white, and pushes the delivery fee and
/// receipt contacts to the site.
/// </summary>
public sealed class MiniAppImageSync
    {
        /// <summary>Longest side of an uploaded picture; aspect is kept.</summary>
        public const int MaxSide = 800;

        /// <summary>Largest JPEG accepted per picture.</summary>
        public const int MaxBytes = 290_000;

        /// <summary>Upper bound of photo uploads per sync run.</summary>
        public const int MaxUploadsPerRun = 15;

        private const string Endpoint = "api/pos_images.php";

        private readonly HttpClient _http;

        /// <summary>
        /// Settings payload (delivery fee, receipt phone and address) last delivered.
        /// Only ever set after the site accepted it.
        /// </summary>
        private string? _pushedInfo;

        /// <param name="http">Optional client (tests inject one over a fake handler).</param>
        public MiniAppImageSync(HttpClient? http = null)
        {
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>Pushes the delivery fee and receipt contacts to the site when they changed.</summary>
        /// <param name="data">POS state.</param>
        /// <param name="secret">Bearer secret.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>True when no push is needed or the site stored it.</returns>
        public async Task<bool> PushSettingsAsync(AppData data, string secret, CancellationToken ct = default)
        {
            var s = data.Settings;
            var ep = MiniAppSite.Get(s, secret);
            // With sync not configured there is nothing to push, so this reports success.
            if (ep is null)
            {
                return true;
            }

            // Negative fees are sent as 0. The serialized text doubles as the change-detection
            // key, so any change to field order or naming causes one extra push.
            var info = JsonSerializer.Serialize(new
            {
                delivery_fee = Math.Max(0m, s.DefaultDeliveryFee),
                phone = s.ReceiptPhone,
                address = s.ReceiptAddress,
            });
            if (info == _pushedInfo)
            {
                return true; // already there
            }
            // A null result means the site rejected the secret; other HTTP failures throw to the
            // caller.
            if (await MiniAppSite.SendAsync(_http, HttpMethod.Post, ep, "api/pos_tg_settings.php", info, ct).ConfigureAwait(false) is null)
            {
                return false;
            }
            // Recorded only after the site accepted it, so a rejected or failed push is retried on
            // the next call.
            _pushedInfo = info;
            return true;
        }

        /// <summary>Photo hashes the site is known to hold, so unchanged photos are not asked about again.</summary>
        private readonly Dictionary<int, string> _siteHashes = new();

        /// <summary>
        /// Uploads the changed dish photos: asks the site which hashes it holds and sends the
        /// others, at most <see cref="MaxUploadsPerRun"/> per run (the rest on the next run).
        /// </summary>
        /// <returns>False when the site rejected the secret.</returns>
        public async Task<bool> PushImagesAsync(AppData data, string secret, CancellationToken ct = default)
        {
            var ep = MiniAppSite.Get(data.Settings, secret);
            var wanted = WantedImages(data);
            if (ep is null || wanted.All(w => _siteHashes.TryGetValue(w.Key, out var h) && h == w.Value.sourceHash))
            {
                return true;
            }
            var json = await MiniAppSite.SendAsync(_http, HttpMethod.Get, ep, Endpoint, null, ct).ConfigureAwait(false);
            if (json is null)
            {
                return false;
            }
            var held = ParseHashes(json);
            var uploads = 0;
            foreach (var (id, (hash, content)) in wanted)
            {
                if (held.TryGetValue(id, out var h) && h == hash)
                {
                    _siteHashes[id] = hash;
                    continue;
                }
                if (uploads == MaxUploadsPerRun)
                {
                    break;
                }
                byte[]? jpeg;
                try { jpeg = PrepareJpeg(Convert.FromBase64String(content)); }
                catch (FormatException) { jpeg = null; }
                if (jpeg is null)
                {
                    // Not a usable picture: remembered so it is not retried every run.
                    AppLog.Warn($"Mini App: taom #{id} rasmi tayyorlanmadi");
                    _siteHashes[id] = hash;
                    continue;
                }
                var body = JsonSerializer.Serialize(new { id, hash, jpeg = Convert.ToBase64String(jpeg) });
                if (await MiniAppSite.SendAsync(_http, HttpMethod.Post, ep, Endpoint, body, ct).ConfigureAwait(false) is null)
                {
                    return false;
                }
                _siteHashes[id] = hash;
                uploads++;
            }
            return true;
        }

        /// <summary>
        /// Photo per menu item id for the site: the source photo's hash and the photo itself.
        /// Dishes sold by weight are left out.
        /// </summary>
        internal static Dictionary<int, (string sourceHash, string content)> WantedImages(AppData data) =>
            (from m in data.Menu
             where !m.SoldByWeight && !string.IsNullOrWhiteSpace(m.ImageBase64)
             group m by m.Id)
            .ToDictionary(g => g.Key, g => (
                SourceHash(g.First().ImageBase64),
                g.First().ImageBase64));

        /// <summary>Hex source-photo hash.</summary>
        internal static string SourceHash(string base64) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(base64))).ToLowerInvariant();

        /// <summary>
        /// photo_id => uploaded source hash, read from the site's <c>images</c> object.
        /// Entries whose value is not a string are skipped.
        /// </summary>
        private static Dictionary<int, string> ParseHashes(string json)
        {
            var result = new Dictionary<int, string>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("images", out var images) || images.ValueKind != JsonValueKind.Object)
                {
                    return result;
                }
                foreach (var p in images.EnumerateObject())
                {
                    // Names that are not integers and values that are not strings are skipped
                    // instead of failing the whole parse.
                    if (int.TryParse(p.Name, out var id) && p.Value.ValueKind == JsonValueKind.String)
                    {
                        result[id] = p.Value.GetString() ?? "";
                    }
                }
            }
            catch (JsonException ex)
            {
                AppLog.Warn("Mini App: sayt javobi tushunarsiz", ex);
            }
            return result;
        }

        /// <summary>
        /// The POS photo as the site's upload: JPEG at <see cref="MaxSide"/> (and smaller if
        /// the quality step-down needs it), flattened on white so PNG transparency never
        /// downloads as black, aspect kept. Null when the bytes are empty, not an image,
        /// or no size fits <see cref="MaxBytes"/>.
        /// </summary>
        public static byte[]? PrepareJpeg(byte[] source)
        {
            if (source is null || source.Length == 0)
            {
                return null;
            }
            try
            {
                using var ms = new MemoryStream(source);
                // OnLoad decodes the pixels now, so the frame stays usable after the using block
                // disposes the stream.
                var original = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
                // Tries at most six encodes, sizes from largest down with quality 82 then 68 at
                // each, and returns the first that fits MaxBytes. So a smaller side is only used
                // when even quality 68 is too big at the larger one.
                foreach (var side in new[] { MaxSide, 640, 480 })
                {
                    // Never upscales: a 1600x1200 photo at side 800 gets scale 0.5 and becomes
                    // 800x600, while a 500x300 photo keeps scale 1 and its own size at every step.
                    var scale = Math.Min(1.0, (double)side / Math.Max(original.PixelWidth, original.PixelHeight));
                    BitmapSource img = scale < 1
                        ? new TransformedBitmap(original, new ScaleTransform(scale, scale))
                        : original;
                    var flat = OnWhite(img);
                    foreach (var quality in new[] { 82, 68 })
                    {
                        var enc = new JpegBitmapEncoder { QualityLevel = quality };
                        enc.Frames.Add(BitmapFrame.Create(flat));
                        using var mem = new MemoryStream();
                        enc.Save(mem);
                        if (mem.Length <= MaxBytes)
                        {
                            return mem.ToArray();
                        }
                    }
                }
                return null;
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException or InvalidOperationException or OverflowException)
            {
                return null;
            }
        }

        private static BitmapSource OnWhite(BitmapSource source)
        {
            // Converting to Bgra32 first means every source format, paletted or without alpha,
            // gives four bytes per pixel with alpha at offset 3. Opaque sources get alpha 255.
            var fixedFormat = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var w = fixedFormat.PixelWidth;
            var h = fixedFormat.PixelHeight;
            var px = new byte[w * h * 4];
            fixedFormat.CopyPixels(px, w * 4, 0);
            // Bgr24 rows are padded to a multiple of 4 bytes, e.g. width 5 gives 15 bytes rounded
            // up to 16. The index for dst must use this stride, not w * 3.
            var stride = (w * 3 + 3) & ~3;
            var rgb = new byte[stride * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var src = (y * w + x) * 4;
                    var dst = y * stride + x * 3;
                    var a = px[src + 3];
                    for (var c = 0; c < 3; c++)
                    {
                        // Blends each channel over white: alpha 255 keeps the colour, alpha 0
                        // gives 255. For example, channel 100 at alpha 128 gives (12800 + 32385) /
                        // 255 = 177. B, G, R order is shared by Bgra32 and Bgr24, so channels map
                        // one to one.
                        rgb[dst + c] = (byte)((px[src + c] * a + 255 * (255 - a)) / 255);
                    }
                }
            }
            var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, rgb, stride);
            // Frozen so the bitmap can be used off the thread that created it.
            result.Freeze();
            return result;
        }
    }

/// <summary>
/// Where the QR-menu site lives and how to talk to it. Writes carry the
/// site's POS secret as a bearer plus the restaurant code as a header.
/// </summary>
internal static class MiniAppSite
{
    /// <summary>
    /// Null unless menu sync is fully configured; otherwise where the site lives
    /// and how to write to it.
    /// </summary>
    /// <param name="s">Editable settings.</param>
    /// <param name="secret">Bearer secret.</param>
    public static Endpoint? Get(AppSettings s, string? secret)
    {
        var baseUrl = QrMenuBridgeService.NormalizeUrl(s.QrMenuUrl);
        // Whitespace around the code is removed. A blank code disables sync.
        var code = (s.QrMenuRestaurantCode ?? "").Trim();
        return !s.QrMenuEnabled || baseUrl is null || code.Length == 0 || string.IsNullOrWhiteSpace(secret)
            ? null : new Endpoint(baseUrl, code, secret);
    }

    /// <summary>
    /// Issues one JSON request and returns the body, or null when the site
    /// rejects the secret. Any other failure propagates for the caller to log.
    /// </summary>
    /// <param name="http">Shared client.</param>
    /// <param name="method">Request method.</param>
    /// <param name="ep">Target site and credentials.</param>
    /// <param name="path">Path beginning with <c>api/</c>.</param>
    /// <param name="json">Optional request body.</param>
    /// <param name="ct">Cancellation token.</param>
    public static async Task<string?> SendAsync(HttpClient http, HttpMethod method, Endpoint ep,
        string path, string? json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, ep.BaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ep.Secret);
        req.Headers.Add("X-Qr-Restaurant", ep.Code);
        if (json is not null)
        {
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        // 401 is singled out so a secret mismatch can be told apart from other errors.
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return null; // secret mismatch: site / settings out of step
        }
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // Carries no body: status and path identify the failure.
            throw new HttpRequestException(
                $"Mini App sayti HTTP {(int)res.StatusCode} qaytardi ({path.Split('?')[0]})",
                null, res.StatusCode);
        }
        return body;
    }

    /// <summary>Site address, restaurant code and bearer secret.</summary>
    public sealed record Endpoint(string BaseUrl, string Code, string Secret);
}

/// <summary>
/// Telegram WebApp initData verification.
/// </summary>
public static class TelegramInitData
{
    /// <summary>How old an authenticated request may be.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Checks the initData hash: HMAC-SHA256 of the sorted data-check string, keyed
    /// with HMAC-SHA256 of the bot token under the key "WebAppData".
    /// </summary>
    /// <param name="initData">The query string, still URL-encoded.</param>
    /// <param name="botToken">The bot's API token.</param>
    /// <param name="utcNow">The reference clock (UTC).</param>
    /// <returns>The verified identity, or null.</returns>
    public static User? Validate(string initData, string botToken, DateTime utcNow)
    {
        if (string.IsNullOrEmpty(initData) || initData.Length > 4096 || string.IsNullOrWhiteSpace(botToken))
        {
            return null;
        }
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in initData.Split('&'))
        {
            var i = kv.IndexOf('=');
            if (i > 0)
            {
                // A duplicate key keeps its last value, and a pair with no '=' or an empty name is
                // dropped. Both keys and values are decoded before signing.
                fields[System.Net.WebUtility.UrlDecode(kv[..i])] = System.Net.WebUtility.UrlDecode(kv[(i + 1)..]);
            }
        }
        // 64 hex characters decode to the 32 bytes of an HMAC-SHA256, so mac and expected have
        // equal length when compared.
        if (!fields.TryGetValue("hash", out var hash) || hash.Length != 64)
        {
            return null;
        }
        // The data-check string is every field except hash, sorted by ordinal key and joined by
        // newlines.
        var data = string.Join("\n", fields.Where(kv => kv.Key != "hash").OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}"));
        // The constant "WebAppData" is the HMAC key here, and the trimmed bot token is the
        // message. Swapping them yields a different key.
        var key = HMACSHA256.HashData(Encoding.UTF8.GetBytes("WebAppData"), Encoding.UTF8.GetBytes(botToken.Trim()));
        var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
        byte[] expected;
        try { expected = Convert.FromHexString(hash); } catch (FormatException) { return null; }
        if (!CryptographicOperations.FixedTimeEquals(mac, expected))
        {
            return null;
        }
        // auth_date is only read after the MAC matched, so a forged date never gets this far.
        if (!fields.TryGetValue("auth_date", out var raw) || !long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var authDate))
        {
            return null;
        }
        var at = DateTimeOffset.FromUnixTimeSeconds(authDate).UtcDateTime;
        // Accepts dates up to MaxAge in the past and up to five minutes ahead, to allow for clock
        // skew between the client and the POS.
        if (utcNow - at > MaxAge || at - utcNow > TimeSpan.FromMinutes(5)) // at most five minutes in the future
        {
            return null;
        }
        if (!fields.TryGetValue("user", out var userJson))
        {
            return null;
        }
        try
        {
            using var u = JsonDocument.Parse(userJson);
            // A missing, non-integer or non-positive id rejects the whole identity. A missing
            // first_name only gives an empty name.
            if (!u.RootElement.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id) || id <= 0)
            {
                return null;
            }
            var name = u.RootElement.TryGetProperty("first_name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            return new User(id, name);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The subset of the verified identity the POS uses.</summary>
    public sealed record User(long Id, string FirstName);
}

/// <summary>
/// The Mini App's order payload -> POS's own session. Pure: trust gating (the
/// caller must have verified initData and matched the sender), pricing against
/// the POS menu and persisting stay with the bot service.
/// </summary>
public static class MiniAppOrderParser
{
    /// <summary>Longest courier comment the sheet accepts.</summary>
    public const int MaxCommentLength = 120;

    /// <summary>
    /// Maps the Mini App's compact order object: { i:[[dishId,qty]], name, phone,
    /// addr, lat?, lon?, pay:'cash'|'card', note } onto a fresh session.
    /// Ownership (who is allowed to end up with this) stays with the caller.
    /// </summary>
    /// <param name="order">The object under the sheet's <c>order</c> key.</param>
    /// <param name="chatId">Telegram chat that will own the session.</param>
    public static (BotSession? Session, string? Error) ToSession(JsonElement order, long chatId)
    {
        if (order.ValueKind != JsonValueKind.Object)
        {
            return (null, "Buyurtma ma'lumoti noto'g'ri.");
        }
        var cart = new Dictionary<int, int>();
        if (order.TryGetProperty("i", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            // Only the first 30 rows are read. Rows that are not exactly two positive int32
            // numbers are skipped without error.
            foreach (var row in items.EnumerateArray().Take(OrderBotEngine.MaxWebAppLines))
            {
                if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() == 2
                    && row[0].ValueKind == JsonValueKind.Number && row[1].ValueKind == JsonValueKind.Number
                    && row[0].TryGetInt32(out var mid) && row[1].TryGetInt32(out var qty) && mid > 0 && qty > 0)
                {
                    // Repeated dish ids are summed and capped at 50. For example, [[3,40],[3,20]]
                    // gives 50 of dish 3.
                    cart[mid] = Math.Min((cart.TryGetValue(mid, out var old) ? old : 0) + qty, OrderBotUi.MaxQtyPerItem);
                }
            }
        }
        if (cart.Count == 0)
        {
            return (null, "Savat bo'sh.");
        }
        var name = Text(order, "name", OrderBotEngine.MaxNameLength);
        if (name.Length < OrderBotEngine.MinNameLength)
        {
            return (null, "Ism ko'rsatilmagan.");
        }
        var phone = CustomerBook.NormalizePhone(Text(order, "phone", 20));
        if (!CustomerBook.IsValidUzPhone(phone))
        {
            return (null, "Telefon raqam noto'g'ri.");
        }
        var addr = Text(order, "addr", OrderBotEngine.MaxAddressLength);
        var lat = Number(order, "lat");
        var lon = Number(order, "lon");
        // A null coordinate fails the range pattern, so a pin needs both values. The exact point
        // 0,0 counts as no pin.
        var hasPin = lat is >= -90 and <= 90 && lon is >= -180 and <= 180 && !(lat == 0 && lon == 0);
        // A text address is only required when there is no usable pin.
        if (!hasPin && addr.Length < OrderBotEngine.MinAddressLength)
        {
            return (null, "Manzil ko'rsatilmagan.");
        }
        var payKey = Text(order, "pay", 10);
        if (payKey is not ("cash" or "card"))
        {
            return (null, "To'lov turi tanlanmagan.");
        }
        var session = new BotSession
        {
            ChatId = chatId,
            Cart = cart,
            Name = name,
            Phone = phone,
            Payment = payKey == "card" ? "Karta" : "Naqd",
            Comment = Text(order, "note", MaxCommentLength),
        };
        // With a pin, the typed text is kept as a landmark instead of the address.
        if (hasPin)
        {
            session.Latitude = lat;
            session.Longitude = lon;
            session.Landmark = addr;
        }
        else
        {
            session.Address = addr;
        }
        return (session, null);
    }

    /// <summary>Control characters removed (a payload must not smuggle terminal or log injection), clamped.</summary>
    private static string Text(JsonElement o, string name, int max)
    {
        if (!o.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        // Control characters are removed before trimming, and the result is clamped after
        // trimming, so the limit counts only visible content.
        var s = new string((el.GetString() ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length > max ? s[..max] : s;
    }

    /// <summary>The property as a finite number, or null.</summary>
    private static double? Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number
        && el.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
}

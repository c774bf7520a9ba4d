// Stand-in for the Telegram Bot API: a method's parameters, read as Telegram reads them from the
// query string, a JSON body, a urlencoded form or multipart/form-data (with files).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace TelegramBotApiStub;

public sealed class BotParams
{
    public sealed record Upload(byte[] Data, string Name, string Mime);

    private readonly Dictionary<string, JsonNode?> _values = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Upload> _files = new(StringComparer.Ordinal);

    public BotParams(IEnumerable<KeyValuePair<string, JsonNode?>> values)
    {
        foreach (var (k, v) in values) _values[k] = v;
    }

    public static async Task<BotParams> ReadAsync(HttpRequest request)
    {
        var p = new BotParams([]);
        foreach (var (k, v) in request.Query) p._values[k] = JsonValue.Create(v.ToString());
        if (request.HasJsonContentType())
        {
            var body = await JsonNode.ParseAsync(request.Body).ConfigureAwait(false) as JsonObject
                ?? throw BotApiError.Bad("the request body must be a JSON object");
            foreach (var (k, v) in body) p._values[k] = v?.DeepClone();
        }
        else if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync().ConfigureAwait(false);
            foreach (var (k, v) in form) p._values[k] = JsonValue.Create(v.ToString());
            foreach (var f in form.Files)
            {
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms).ConfigureAwait(false);
                p._files[f.Name] = new Upload(ms.ToArray(), f.FileName, string.IsNullOrEmpty(f.ContentType) ? "application/octet-stream" : f.ContentType);
            }
        }
        return p;
    }

    public string? Str(string name) => _values.GetValueOrDefault(name) switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        var n => n.ToJsonString(),
    };

    public long? Long(string name) =>
        long.TryParse(Str(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : Str(name) == null ? null : throw BotApiError.Bad(name + " must be a number");

    public int? Int(string name) => Long(name) is { } v ? (int)Math.Clamp(v, int.MinValue, int.MaxValue) : null;

    public bool Bool(string name) => Str(name) is "true" or "True" or "1";

    /// <summary>A JSON parameter (reply_markup, allowed_updates): an object in a JSON body, a string in a form.</summary>
    public JsonNode? Json(string name)
    {
        var n = _values.GetValueOrDefault(name);
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return n;
        try { return JsonNode.Parse(v.GetValue<string>()); }
        catch (JsonException) { throw BotApiError.Bad("can't parse " + name + " JSON object"); }
    }

    public Upload? File(string name) => _files.GetValueOrDefault(name);
}

// Stand-in for the courier bridge server that CourierBridgeService (the POS server) talks to at
// AppSettings.CourierBridgeUrl: restaurants register with their licence key and a secret, push a
// snapshot of their open deliveries and pull courier events after an id. The courier side reads a
// restaurant's snapshot and posts events (assigned, accepted, on_the_way, delivered, closed,
// cancelled) as a courier's phone would. State lives in memory; listens on 127.0.0.1 only.
using System.Text.Json.Nodes;

namespace CYLABEX.Stubs.CourierBridge;

public static class CourierBridgeServer
{
    public const string DefaultUrl = "http://127.0.0.1:5096";

    public static async Task Main(string[] args)
    {
        var i = Array.IndexOf(args, "--urls");
        await using var app = Build(i >= 0 && i + 1 < args.Length ? args[i + 1] : DefaultUrl);
        await app.RunAsync();
    }

    /// <summary>The server, not yet started; port 0 picks a free port (read it from Urls after StartAsync).</summary>
    public static WebApplication Build(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1")
            throw new ArgumentException("Only a 127.0.0.1 address is allowed: " + url);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new BridgeState();

        // Restaurant side.
        app.MapPost("/api/bridge/register", (RegisterRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.LicenseKey) || string.IsNullOrWhiteSpace(r.Secret))
                return Results.BadRequest("licenseKey and secret are required");
            var restaurant = state.Register(r.LicenseKey.Trim(), r.Secret, r.RestaurantName ?? "");
            return restaurant == null
                ? Results.Text("secret does not match this licence key", statusCode: 401)
                : Results.Ok(new { restaurantCode = restaurant.Code });
        });
        app.MapGet("/api/bridge/events", (HttpRequest req, long? after) =>
        {
            var r = state.Authenticate(req.Headers["X-License-Key"], req.Headers["X-Bridge-Secret"]);
            if (r == null) return Results.Text("unknown restaurant or wrong secret", statusCode: 401);
            lock (state) return Results.Ok(r.Events.Where(e => e.Id > (after ?? 0)).ToList());
        });
        app.MapPut("/api/bridge/snapshot", (HttpRequest req, JsonObject snapshot) =>
        {
            var r = state.Authenticate(req.Headers["X-License-Key"], req.Headers["X-Bridge-Secret"]);
            if (r == null) return Results.Text("unknown restaurant or wrong secret", statusCode: 401);
            lock (state)
            {
                r.Snapshot = snapshot;
                foreach (var o in snapshot["orders"]?.AsArray() ?? new JsonArray())
                    if (o?["id"]?.GetValue<int>() is int id) r.KnownOrders.Add(id);
            }
            return Results.NoContent();
        });

        // Courier side: read what a restaurant offers, post what the courier did.
        app.MapGet("/api/courier/{code}/snapshot", (string code) =>
        {
            lock (state)
                return state.ByCode(code)?.Snapshot is { } s ? Results.Json(s) : Results.NotFound("no snapshot for this restaurant");
        });
        app.MapPost("/api/courier/{code}/events", (string code, CourierPost post) =>
        {
            lock (state)
            {
                var r = state.ByCode(code);
                if (r == null) return Results.NotFound("unknown restaurant code");
                var status = (post.Change?.Status ?? "").Trim().ToLowerInvariant();
                if (!BridgeState.States.Contains(status)) return Results.BadRequest("unknown status: " + status);
                if (post.Change == null || !r.KnownOrders.Contains(post.Change.OrderId))
                    return Results.NotFound("order not in the restaurant's snapshot");
                var e = new CourierEvent(++state.LastEventId, post.Courier ?? new CourierRef(0, "", ""), post.Change with { Status = status });
                r.Events.Add(e);
                return Results.Ok(new { id = e.Id });
            }
        });
        return app;
    }
}

public sealed record RegisterRequest(string? LicenseKey, string? Secret, string? RestaurantName);
public sealed record CourierRef(int Id, string Name, string Phone);
public sealed record StatusChange(int OrderId, string Status, string? PaymentType, decimal? Amount);
public sealed record CourierPost(CourierRef? Courier, StatusChange? Change);
public sealed record CourierEvent(long Id, CourierRef Courier, StatusChange Change);

internal sealed class Restaurant(string code, string licenseKey, string secret)
{
    public string Code { get; } = code;
    public string LicenseKey { get; } = licenseKey;
    public string Secret { get; } = secret;
    public string Name { get; set; } = "";
    public JsonObject? Snapshot { get; set; }
    public HashSet<int> KnownOrders { get; } = new();
    public List<CourierEvent> Events { get; } = new();
}

internal sealed class BridgeState
{
    public static readonly HashSet<string> States = new() { "assigned", "accepted", "on_the_way", "delivered", "closed", "cancelled" };
    private readonly Dictionary<string, Restaurant> _byKey = new();

    /// <summary>One event sequence over all restaurants: the program keeps its one cursor
    /// (CourierLastEventId) when it registers again under a new restaurant code.</summary>
    public long LastEventId { get; set; }

    /// <summary>One code per licence key; null when the key is known under another secret.</summary>
    public Restaurant? Register(string licenseKey, string secret, string name)
    {
        lock (this)
        {
            if (!_byKey.TryGetValue(licenseKey, out var r))
            {
                string code;
                do code = Random.Shared.Next(100000, 1000000).ToString();
                while (_byKey.Values.Any(x => x.Code == code));
                _byKey[licenseKey] = r = new Restaurant(code, licenseKey, secret);
            }
            if (r.Secret != secret) return null;
            r.Name = name;
            return r;
        }
    }

    public Restaurant? Authenticate(string? licenseKey, string? secret)
    {
        lock (this)
            return _byKey.TryGetValue((licenseKey ?? "").Trim(), out var r) && r.Secret == secret ? r : null;
    }

    public Restaurant? ByCode(string code) => _byKey.Values.FirstOrDefault(r => r.Code == code);
}

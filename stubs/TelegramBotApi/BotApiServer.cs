// Stand-in for the Telegram Bot API: the HTTP side, on 127.0.0.1 only.
//   /bot<token>/<method>   the Bot API methods the program calls (BotWorld.Call, GetUpdatesAsync),
//                          answered {"ok":true,"result":…} or Telegram's error shape.
//   /test/…                what a Telegram user does, and what each chat received:
//     POST /test/bots {token?, username?}                      → {id, token, username}
//     POST /test/channels {title, username?, bots:[token]}     → the channel chat (bots are admins)
//     POST /test/bot<token>/users/<userId>/message {text, first_name?, last_name?, username?}
//                                         /contact {phone_number, first_name?}
//                                         /location {latitude, longitude}
//                                         /callback {message_id, data}      (an inline button press)
//                                         /web_app_data {data, button_text?}
//                                         /block
//     GET  /test/bot<token>/chats/<chatId or @name>/messages    everything in that chat
//     GET  /test/bot<token>/callback_answers                    answerCallbackQuery calls
//     GET  /test/files/<fileId>                                 a sent photo or document
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelegramBotApiStub;

public sealed class BotApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public BotWorld World { get; }
    /// <summary>The base URL to give the program (NodeSettings.TelegramApiBaseUrl).</summary>
    public string Url { get; }

    private BotApiServer(WebApplication app, BotWorld world, string url) => (_app, World, Url) = (app, world, url);

    /// <summary>Starts on a free loopback port unless a URL is given.</summary>
    public static async Task<BotApiServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var world = new BotWorld();
        var app = Build(url, world);
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new BotApiServer(app, world, address);
    }

    public static WebApplication Build(string url, BotWorld world)
    {
        var uri = new Uri(url);
        if (!IPAddress.TryParse(uri.Host, out var ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("The stand-in listens on 127.0.0.1 only: " + url);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        // "bot" is checked here, not in the route: a "/bot{token}" segment misses a token that contains "bot".
        app.Map("/{botToken}/{method}", async (HttpContext ctx, string botToken, string method) =>
        {
            if (!botToken.StartsWith("bot", StringComparison.Ordinal)) return Results.NotFound();
            var token = botToken[3..];
            try
            {
                var p = await BotParams.ReadAsync(ctx.Request);
                var result = method.Equals("getUpdates", StringComparison.OrdinalIgnoreCase)
                    ? await world.GetUpdatesAsync(token, p, ctx.RequestAborted)
                    : world.Call(token, method, p);
                return Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
            }
            catch (BotApiError e)
            {
                var body = new JsonObject { ["ok"] = false, ["error_code"] = e.Code, ["description"] = e.Message };
                if (e.RetryAfter is { } s) body["parameters"] = new JsonObject { ["retry_after"] = s };
                return Results.Json(body, statusCode: e.Code);
            }
            catch (System.Text.Json.JsonException)
            {
                return Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = 400, ["description"] = "Bad Request: can't parse JSON" }, statusCode: 400);
            }
        });

        app.MapPost("/test/bots", (JsonObject? b) => Guard(() => world.CreateBot((string?)b?["token"], (string?)b?["username"])));
        app.MapPost("/test/channels", (JsonObject b) => Guard(() => world.CreateChannel((string?)b["title"] ?? "Channel", (string?)b["username"],
            (b["bots"] as JsonArray ?? []).Select(t => (string)t!).ToArray())));
        app.MapPost("/test/{botToken}/users/{userId:long}/{action}", (string botToken, long userId, string action, JsonObject? b) => Guard(() =>
        {
            var token = TokenOf(botToken);
            b ??= new JsonObject();
            string? S(string k) => b[k]?.ToString();
            return action switch
            {
                "message" => world.UserMessage(token, userId, S("text") ?? "", S("first_name"), S("last_name"), S("username")),
                "contact" => world.UserContact(token, userId, S("phone_number") ?? "", S("first_name")),
                "location" => world.UserLocation(token, userId, (double)b["latitude"]!, (double)b["longitude"]!),
                "callback" => world.PressButton(token, userId, (int)b["message_id"]!, S("data") ?? ""),
                "web_app_data" => world.UserWebAppData(token, userId, S("data") ?? "", S("button_text")),
                "block" => Blocked(token, userId),
                _ => throw new ArgumentException("unknown user action " + action),
            };
        }));
        app.MapGet("/test/{botToken}/chats/{chatId}/messages", (string botToken, string chatId) =>
            Guard(() => new JsonArray(world.Messages(TokenOf(botToken), chatId).ToArray<JsonNode?>())));
        app.MapGet("/test/{botToken}/callback_answers", (string botToken) =>
            Guard(() => new JsonArray(world.CallbackAnswers(TokenOf(botToken)).ToArray<JsonNode?>())));
        app.MapGet("/test/files/{fileId}", (string fileId) =>
            world.FileBytes(fileId) is { } data ? Results.Bytes(data, "application/octet-stream") : Results.NotFound());
        return app;

        JsonObject Blocked(string token, long userId) { world.BlockBot(token, userId); return new JsonObject(); }
    }

    /// <summary>The token of a "/test/bot&lt;token&gt;/..." segment.</summary>
    private static string TokenOf(string botToken) => botToken.StartsWith("bot", StringComparison.Ordinal)
        ? botToken[3..] : throw new ArgumentException("expected bot<token>, got " + botToken);

    private static IResult Guard(Func<JsonNode> act)
    {
        try { return Results.Json(act()); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
        {
            return Results.Json(new JsonObject { ["error"] = e.Message }, statusCode: 400);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}

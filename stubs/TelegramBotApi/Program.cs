// Stand-in for the Telegram Bot API, started by hand:
//   dotnet run --project stubs/TelegramBotApi -- --urls http://127.0.0.1:8081 [--token <bot token>]
// Each --token registers a bot with that token; more bots, channels and user actions come in over
// the /test/ endpoints (see BotApiServer.cs).
using TelegramBotApiStub;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var world = new BotWorld();
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--token")
        Console.WriteLine("bot: " + world.CreateBot(args[i + 1])["token"]);
var app = BotApiServer.Build(Arg("--urls", "http://127.0.0.1:8081"), world);
await app.RunAsync();

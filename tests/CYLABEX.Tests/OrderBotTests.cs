using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CYLABEX.Models;
using CYLABEX.Services;
using TelegramBotApiStub;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>The Telegram order bot as AppStore makes it, with a customer talking to it through the Bot API stand-in.</summary>
[Collection("LicenseGate")]
public class OrderBotTests : IClassFixture<BotApiFixture>
{
    /// <summary>
    /// The customer's id, which also serves as the chat id the stub files messages under.
    /// </summary>
    private const long User = 7001;
    private readonly BotApiServer _api;
    private readonly string _token;
    private readonly string _folder = TestSetup.NewFolder();
    private readonly SqliteStateRepository _repo;
    private readonly NodeSettings _node;

    public OrderBotTests(BotApiFixture fixture)
    {
        // The shared LicenseGate collection keeps other tests from moving the gate while these
        // run.
        LicenseGate.Update("PRO", 0, true);
        _api = fixture.Server;
        _token = (string)_api.World.CreateBot()["token"]!;
        _repo = new SqliteStateRepository(Path.Combine(_folder, "cylabex.db"));
        _repo.Save(new AppData
        {
            DataVersion = DataMigrator.CurrentDataVersion,
            Settings = new AppSettings { RestaurantName = "Cafe", DefaultDeliveryFee = 10_000 },
            Categories = [new MenuCategory { Id = 1, Name = "Taomlar" }],
            Menu =
            [
                new MenuItem { Id = 1, Category = "Taomlar", Name = "Osh", Price = 45_000 },
                new MenuItem { Id = 2, Category = "Taomlar", Name = "Somsa", Price = 8_000 },
            ],
        });
        // The token is stored protected, as settings keep it, and the API base points the bot at
        // the stub.
        _node = new NodeSettings
        {
            OrderBotEnabled = true, OrderBotTokenProtected = TelegramSecrets.Protect(_token), TelegramApiBaseUrl = _api.Url,
        };
    }

    /// <summary>
    /// Every bot made here uses the same sessions file, which the second-service test depends on.
    /// PollTimeoutSeconds of 0 stops a run from waiting on the stub for updates.
    /// </summary>
    private TelegramOrderBotService NewBot() =>
        new(_repo, () => _node, () => { }, Path.Combine(_folder, "telegram-orderbot.json")) { PollTimeoutSeconds = 0 };

    private List<JsonObject> Chat() => _api.World.Messages(_token, User.ToString());

    private static string Text(JsonObject m) => (string?)m["text"] ?? (string?)m["caption"] ?? "";

    /// <summary>Presses the newest bot button with this callback data, then lets the bot answer.</summary>
    private Task Press(TelegramOrderBotService bot, string data)
    {
        // Takes the newest message holding a button with that data. Last throws if none does,
        // which fails the test.
        var msg = Chat().Last(m => m["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(r => r!.AsArray())
            .Any(b => (string?)b!["callback_data"] == data) == true);
        _api.World.PressButton(_token, User, (int)msg["message_id"]!, data);
        return bot.RunOnceAsync(default);
    }

    private Task Say(TelegramOrderBotService bot, string text)
    {
        _api.World.UserMessage(_token, User, text, "Ali");
        return bot.RunOnceAsync(default);
    }

    [Fact]
    public async Task CustomerOrdersThroughTheChatAndTheOrderIsSavedOnce()
    {
        var bot = NewBot();
        var placed = new List<DeliveryOrder>();
        bot.OrderPlaced += (order, _) => placed.Add(order);

        await Say(bot, "/start");
        await Press(bot, "c:1:0");
        await Press(bot, "i:1");
        await Press(bot, "a:1:1");
        await Press(bot, "b:1");
        await Press(bot, "i:2");
        await Press(bot, "q:2:2");
        await Press(bot, "a:2:2");
        await Press(bot, "cart");
        await Press(bot, "co");
        await Say(bot, "Ali Valiyev");
        // Contact and location are not text, so each needs its own run of the bot.
        _api.World.UserContact(_token, User, "998901234567");
        await bot.RunOnceAsync(default);
        _api.World.UserLocation(_token, User, 41.311, 69.279);
        await bot.RunOnceAsync(default);
        await Say(bot, "3-podyezd");
        await Say(bot, "💳 Karta");
        await Press(bot, "ok");

        var order = Assert.Single(_repo.Load()!.Deliveries);
        // 1 × 45 000 + 2 × 8 000 = 61 000. Adding the 10 000 delivery fee gives the 71 000 checked
        // in the reply.
        Assert.Equal(new[] { (1, 1, 45_000m), (2, 2, 8_000m) }, order.Lines.Select(l => (l.MenuItemId, l.Qty, l.Price)));
        // The shared contact number comes back with a leading "+".
        Assert.Equal((User, "Ali Valiyev", "+998901234567", 10_000m), (order.TelegramChatId, order.Customer, order.Phone, order.DeliveryFee));
        Assert.Contains("3-podyezd", order.Address);
        Assert.Contains("Karta", order.Note);
        // OrderPlaced fires exactly once, for the order that was saved.
        Assert.Equal(order.Id, Assert.Single(placed).Id);
        Assert.Equal("Ali Valiyev", _repo.Load()!.Customers.Single().Name);
        var accepted = Text(Chat().Last());
        Assert.Contains("Buyurtmangiz qabul qilindi", accepted);
        Assert.Contains("71 000 so'm", accepted);
        // No button press was answered with an alert pop-up.
        Assert.All(_api.World.CallbackAnswers(_token), a => Assert.NotEqual(true, (bool?)a["show_alert"]));
    }

    [Fact]
    public async Task CustomerIsToldOnceWhenTheOrderGoesOnTheWay()
    {
        var bot = NewBot();
        await Say(bot, "/start");
        _repo.Update(d =>
        {
            d.Deliveries.Add(new DeliveryOrder { Id = 5, Type = "Dastavka", TelegramChatId = User, Lines = [new OrderLine { Name = "Osh", Price = 45_000, Qty = 1 }] });
            return true;
        });
        // This run lets the bot see the order before its courier state changes.
        await bot.RunOnceAsync(default);
        _repo.Update(d => { d.Deliveries[0].CourierState = "on_the_way"; d.Deliveries[0].CourierName = "Bobur"; return true; });
        await bot.RunOnceAsync(default);
        // A second run after the change must not repeat the message; the Single below enforces
        // this.
        await bot.RunOnceAsync(default);

        var told = Assert.Single(Chat(), m => Text(m).Contains("yo'lda"));
        Assert.Contains("#5", Text(told));
        Assert.Contains("Bobur", Text(told));
    }

    [Fact]
    public async Task SecondServiceOnTheSameSessionsFileContinuesTheConversation()
    {
        var first = NewBot();
        await Say(first, "/start");
        await Press(first, "c:1:0");
        await Press(first, "i:1");
        await Press(first, "a:1:1");
        await Press(first, "cart");
        await Press(first, "co");

        // A new service reading the same sessions file takes the name and moves on to asking for
        // the phone.
        var second = NewBot();
        await Say(second, "Ali Valiyev");

        Assert.Contains("Telefon raqamingizni", Text(Chat().Last()));
    }

    [Theory]
    [InlineData(false, false, 100, false)]   // taken off the menu
    [InlineData(true, true, 1, false)]       // fewer in stock than ordered
    [InlineData(true, true, 5, true)]        // stock is taken off as at the till
    public void OrderIsPlacedOnlyForListedItemsInStock(bool active, bool stockOn, int stock, bool placed)
    {
        // Item 1 is set active or not, with or without stock tracking, and given the stock count.
        _repo.Update(d => { d.Settings.StockSystemEnabled = stockOn; (d.Menu[0].Active, d.Menu[0].StockQty) = (active, stock); return true; });
        var session = new BotSession
        {
            ChatId = User, Cart = { [1] = 2 }, Name = "Ali", Phone = "+998901234567", Address = "Chilonzor 5", Payment = "Naqd", Step = OrderStep.Confirm,
        };

        var result = NewBot().PlaceOrder(session, DateTime.Now);

        var data = _repo.Load()!;
        Assert.Equal(placed, result.OrderId is not null);
        Assert.Equal(placed, result.Error is null);
        Assert.Equal(placed ? 1 : 0, data.Deliveries.Count);
        // Stock is only taken off when the order is placed: 5 − 2 = 3. Otherwise the count is
        // untouched.
        Assert.Equal(placed ? 3 : stock, data.Menu[0].StockQty);
    }

    [Fact]
    public async Task MiniAppOrderSignedByTelegramIsPlacedAndConfirmedInTheChat()
    {
        // Port 0 lets the system pick a free port, read back from Urls.
        await using var site = QrMenuSite.SiteApp.Build("http://127.0.0.1:0");
        await site.StartAsync();
        var url = site.Urls.First() + "/";
        using var http = new HttpClient();
        var secret = "site-secret-0123456789";
        // Registering with the bearer secret returns the restaurant code that the order post and
        // the settings use.
        var reg = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, url + "api/pos_register.php")
        {
            Headers = { Authorization = new("Bearer", secret) }, Content = JsonContent.Create(new { name = "Cafe" }),
        });
        var code = (string)JsonNode.Parse(await reg.Content.ReadAsStringAsync())!["code"]!;
        _repo.Update(d => { (d.Settings.QrMenuEnabled, d.Settings.QrMenuUrl, d.Settings.QrMenuRestaurantCode) = (true, url, code); return true; });
        _node.QrMenuSecret = secret;
        var bot = NewBot();
        await Say(bot, "/start");

        // Each pair is an item id and a quantity, here 3 of item 2, as the Qty check below
        // confirms.
        var order = new { i = new[] { new[] { 2, 3 } }, name = "Ali", phone = "901234567", addr = "Chilonzor 5", pay = "cash" };
        await http.PostAsJsonAsync(url + "api/tg_orders.php", new { r = code, init = SignedInit(User), order });
        await bot.RunOnceAsync(default);

        var saved = Assert.Single(_repo.Load()!.Deliveries);
        Assert.Equal((User, 3, "Chilonzor 5"), (saved.TelegramChatId, saved.Lines.Single().Qty, saved.Address));
        Assert.Contains("Buyurtmangiz qabul qilindi", Text(Chat().Last()));
        // The site cursor moves to the id of the one event read.
        Assert.Equal(1, _node.OrderBotSiteLastId);
    }

    /// <summary>Telegram.WebApp.initData as Telegram signs it with the bot's token.</summary>
    private string SignedInit(long userId)
    {
        // Fields are sorted by key in ordinal order, because the signed string joins them in that
        // order.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth_date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
            ["user"] = JsonSerializer.Serialize(new { id = userId, first_name = "Ali" }),
        };
        // The secret key is the bot token hashed with HMAC-SHA256 under the key "WebAppData".
        var key = HMACSHA256.HashData(Encoding.UTF8.GetBytes("WebAppData"), Encoding.UTF8.GetBytes(_token));
        var hash = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(string.Join("\n", fields.Select(f => $"{f.Key}={f.Value}"))));
        // Values are signed raw but URL-escaped in the query string, and the hash is given as
        // lowercase hex.
        return string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value))) + "&hash=" + Convert.ToHexString(hash).ToLowerInvariant();
    }
}

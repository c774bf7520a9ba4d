/*
 * Runs the delivery and report notifiers against an in-process BotApiServer shared through a class
 * fixture, and reads the sent messages back by chat. Each test creates its own bot token, channel
 * and empty SQLite store. The notifiers read node settings through a delegate and report progress
 * through a save callback and Status. Tests call TickAsync more than once to show that a repeated
 * round sends nothing new. The report tests that depend on timing pass in a clock delegate.
 */
using System.Text.Json.Nodes;
using CYLABEX.Models;
using CYLABEX.Services;
using TelegramBotApiStub;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>
/// IClassFixture starts the server once for the whole test class and disposes it after the last
/// test.
/// </summary>
public sealed class BotApiFixture : IAsyncLifetime
{
    public BotApiServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await BotApiServer.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>The delivery-channel and report notifiers as AppStore makes them, against the Bot API stand-in.</summary>
[Collection("LicenseGate")]
public class TelegramNotifierTests : IClassFixture<BotApiFixture>
{
    private readonly BotApiServer _api;
    private readonly string _token;
    private readonly SqliteStateRepository _repo = new(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));

    public TelegramNotifierTests(BotApiFixture fixture)
    {
        // xUnit runs the constructor before every test, so every test starts with a licensed plan.
        LicenseGate.Update("PRO", 0, true);
        _api = fixture.Server;
        _token = (string)_api.World.CreateBot()["token"]!;
        _repo.Save(new AppData { DataVersion = DataMigrator.CurrentDataVersion });
    }

    private string NewChannel() => _api.World.CreateChannel("Kanal", null, _token)["id"]!.ToString();

    private List<string> Texts(string chat) => _api.World.Messages(_token, chat).Select(m => (string)m["text"]!).ToList();

    private void Store(Action<AppData> change) => _repo.Update(d => { change(d); return true; });

    private NodeSettings Node(Action<NodeSettings> set)
    {
        // The token is stored in protected form, and the Bot API base URL points at the local
        // server.
        var node = new NodeSettings { TelegramApiBaseUrl = _api.Url, TelegramBotTokenProtected = TelegramSecrets.Protect(_token) };
        set(node);
        return node;
    }

    /// <summary>Report settings saved as AppStore.SaveTelegramReportSettings saves them.</summary>
    private NodeSettings ReportNode(string chat, bool z = false, bool daily = false, bool alerts = false, DateTime? now = null)
    {
        var node = Node(n => (n.TelegramReportChatId, n.TelegramReportZ, n.TelegramReportDaily, n.TelegramReportAlerts) = (chat, z, daily, alerts));
        // StartFromNow fixes the starting point at now. The alert test shows that an audit record
        // from before it raises no alert.
        TelegramReportNotifier.StartFromNow(node, _repo.Load()!, now ?? DateTime.Now, z, daily, alerts);
        return node;
    }

    private static DeliveryOrder Order(int id) => new()
    {
        Id = id, Type = "Dastavka", Customer = "Ali", Phone = "+998901234567", CreatedAt = DateTime.Now,
        Lines = [new OrderLine { Name = "Osh", Price = 45_000, Qty = 2 }],
    };

    [Fact]
    public async Task NewDeliveryOrderReachesChannelOnceAndOlderOrdersNever()
    {
        var channel = NewChannel();
        Store(d => d.Deliveries.Add(Order(1)));
        // -1 is what AppStore sets when the channel is switched on.
        var node = Node(n => (n.TelegramEnabled, n.TelegramChatId, n.TelegramLastDeliveryId) = (true, channel, -1));
        // Copies the delivery cursor each time the notifier calls its save callback.
        var saved = -1;
        var notifier = new TelegramDeliveryNotifier(_repo, () => node, () => saved = node.TelegramLastDeliveryId);

        // Order 1 existed before the first round and is never sent. Of orders 2 and 3, only the
        // delivery is sent, and the extra round sends nothing more, leaving the saved cursor at 2.
        await notifier.TickAsync();
        // A takeaway (Saboy) order is no delivery: the channel does not hear of it.
        Store(d => { d.Deliveries.Add(Order(2)); d.Deliveries.Add(new DeliveryOrder { Id = 3, Type = "Saboy", Customer = "Saboy #3", CreatedAt = DateTime.Now }); });
        await notifier.TickAsync();
        await notifier.TickAsync();

        var text = Assert.Single(Texts(channel));
        Assert.Contains("Yangi dastavka #2", text);
        // 2 × 45 000 gives the line total of 90 000.
        Assert.Contains("2 × Osh — 90 000 so'm", text);
        Assert.Equal(2, saved);
    }

    [Fact]
    public async Task RefusedSendShowsInStatusAndIsRetriedNotSkipped()
    {
        var channel = NewChannel();
        Store(d => d.Deliveries.Add(Order(1)));
        var node = Node(n => (n.TelegramEnabled, n.TelegramChatId, n.TelegramLastDeliveryId) = (true, channel, 0));
        // A token the server did not issue, so the send of order 1 is refused.
        node.TelegramBotTokenProtected = TelegramSecrets.Protect("987654321:" + new string('x', 35));
        var notifier = new TelegramDeliveryNotifier(_repo, () => node, () => { });

        notifier.Start();
        // Polls every 20 ms for up to five seconds until the background loop reports the refusal.
        for (var until = DateTime.UtcNow.AddSeconds(5); !notifier.Status.Contains("Bot tokeni noto'g'ri") && DateTime.UtcNow < until;)
            await Task.Delay(20);
        notifier.Dispose();
        Assert.Contains("Bot tokeni noto'g'ri yoki bekor qilingan", notifier.Status);
        // The cursor stays at 0, so once the real token is back, order 1 is sent rather than
        // skipped.
        Assert.Equal(0, node.TelegramLastDeliveryId);

        node.TelegramBotTokenProtected = TelegramSecrets.Protect(_token);
        await notifier.TickAsync();
        Assert.Single(Texts(channel));
        Assert.Equal(1, node.TelegramLastDeliveryId);
    }

    [Fact]
    public async Task ClosedShiftSendsZReportAndShortageOnce()
    {
        var chat = NewChannel();
        Store(d => d.Shift = new ShiftState { IsOpen = true, Number = 4, OpenedAt = DateTime.Now.AddHours(-8), Cashier = "Olim" });
        var node = ReportNode(chat, z: true, alerts: true);
        var notifier = new TelegramReportNotifier(_repo, () => node, () => { });
        await notifier.TickAsync();
        // While the shift is open, nothing is sent.
        Assert.Empty(Texts(chat));

        // The shift closes with 5 000 less cash than expected. With Z reports and alerts on, this
        // gives one Z report and one shortage message, and the second round repeats neither.
        Store(d => (d.Shift.IsOpen, d.Shift.ClosedAt, d.Shift.ExpectedCash, d.Shift.ClosingCash, d.Shift.Difference)
            = (false, DateTime.Now, 100_000, 95_000, -5_000));
        await notifier.TickAsync();
        await notifier.TickAsync();

        var texts = Texts(chat);
        Assert.Equal(2, texts.Count);
        Assert.Contains("Z HISOBOT — smena #4", texts[0]);
        Assert.Contains("Kassada kamomad: 5 000 so'm", texts[1]);
    }

    [Fact]
    public async Task DailyReportGoesAtItsTimeAndNotAgainThatDay()
    {
        var chat = NewChannel();
        var now = new DateTime(2025, 3, 10, 23, 0, 0);
        // Setting up at 23:00 gives a daily time of 23:30.
        var node = ReportNode(chat, daily: true, now: now);
        Assert.Equal("23:30", node.TelegramReportDailyTime);
        var notifier = new TelegramReportNotifier(_repo, () => node, () => { }, () => now);

        // Ticks at 0, 31, 50 and 70 minutes after setup send one report in total; the tick after
        // midnight adds none.
        foreach (var at in new[] { now, now.AddMinutes(31), now.AddMinutes(50), now.AddMinutes(70) })
        {
            now = at;
            await notifier.TickAsync();
        }

        Assert.Contains("Kunlik hisobot — 10.03.2025", Assert.Single(Texts(chat)));
    }

    [Fact]
    public async Task AuditedPaymentCancelRaisesOneAlertAndOrdinaryRecordsNone()
    {
        var chat = NewChannel();
        // An alertable record from before setup, which must not raise an alert.
        Store(d => d.AuditLog.Add(new AuditRecord { Time = DateTime.Now.AddMinutes(-5), Action = "PAYMENT_CANCEL", Detail = "oldin" }));
        var node = ReportNode(chat, alerts: true);
        var notifier = new TelegramReportNotifier(_repo, () => node, () => { });
        // Of the two new records, only the payment cancel raises an alert.
        Store(d => d.AuditLog.AddRange(
        [
            new AuditRecord { Time = DateTime.Now.AddSeconds(1), User = "Kassir", Action = "PAYMENT_CANCEL", Entity = "PAYMENT", Detail = "R-0005; xato" },
            new AuditRecord { Time = DateTime.Now.AddSeconds(2), User = "Kassir", Action = "ORDER_SAVE", Entity = "DASTAVKA", Detail = "#3" },
        ]));

        await notifier.TickAsync();
        await notifier.TickAsync();

        var alert = Assert.Single(Texts(chat));
        Assert.Contains("To'lov bekor qilindi", alert);
        Assert.Contains("R-0005; xato", alert);
    }

    /// <summary>
    /// 23:30 is accepted, while 24:00 is refused as not a time of day.
    /// </summary>
    [Theory]
    [InlineData("23:30", true)]
    [InlineData("24:00", false)]
    public void TryParseTimeTakesOnlyHoursAndMinutesOfADay(string? text, bool ok)
        => Assert.Equal(ok, TelegramReportNotifier.TryParseTime(text, out _));
}

/*
 * Starts the QrMenuSite app in-process on a loopback port and points a QrMenuBridgeService at it,
 * with an HttpClient posting to the guest endpoints as a guest would. The bridge and the tests
 * share one SQLite repository seeded in InitializeAsync. The bridge reads node settings from the
 * mutable _node through a delegate and passes kitchen tickets to a delegate that collects them in
 * _tickets. Most tests call TickAsync for one sync round at a time; one test runs the background
 * loop with Start and polls with Until. The class belongs to the "LicenseGate" xUnit collection,
 * so its tests do not run in parallel with other tests in that collection.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CYLABEX.Models;
using CYLABEX.Services;
using Microsoft.AspNetCore.Builder;
using QrMenuSite;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>The QR-menu bridge against the site stand-in, with a guest's phone on the site's guest side.</summary>
[Collection("LicenseGate")]
public sealed class QrMenuBridgeTests : IAsyncLifetime
{
    private WebApplication _site = null!;
    private string _url = "";
    private readonly HttpClient _guest = new();
    private readonly SqliteStateRepository _repo = new(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
    private readonly NodeSettings _node = new();
    private readonly List<QrKitchenTicket> _tickets = new();
    private QrMenuBridgeService _bridge = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. The real address is read from Urls after start,
        // and the added slash makes it a base for the endpoint paths.
        _site = SiteApp.Build("http://127.0.0.1:0");
        await _site.StartAsync();
        _url = _site.Urls.First() + "/";
        var data = new AppData { DataVersion = DataMigrator.CurrentDataVersion };
        data.Settings.QrMenuEnabled = true;
        data.Settings.QrMenuUrl = _url;
        data.Categories.Add(new MenuCategory { Id = 1, Name = "Taomlar" });
        data.Menu.Add(new MenuItem { Id = 1, Category = "Taomlar", Name = "Osh", Price = 35000 });
        data.Menu.Add(new MenuItem { Id = 2, Category = "Taomlar", Name = "Choy", Price = 5000 });
        // The inactive item still reaches the site, marked with stop, as the first test asserts.
        data.Menu.Add(new MenuItem { Id = 3, Category = "Taomlar", Name = "Somsa", Price = 8000, Active = false });
        // Guests reach table 5 through its QR token, which each guest request sends as t.
        data.TableDefinitions.Add(new TableDefinition { Id = 5, Number = 5, QrToken = "tok5" });
        _repo.Save(data);
        // _node is read through a delegate on each use, so a test that changes it, for example
        // with a bad secret, affects the next round.
        _bridge = new QrMenuBridgeService(_repo, () => _node, () => { }, t => { _tickets.Add(t); return Task.CompletedTask; });
    }

    public async Task DisposeAsync()
    {
        _bridge.Dispose();
        _guest.Dispose();
        await _site.DisposeAsync();
    }

    private async Task TickAsync()
    {
        // The gate is static, so it is put in a licensed state before every round.
        LicenseGate.Update("PRO", 0, true);
        await _bridge.TickAsync();
    }

    private async Task<JsonElement> GuestMenuAsync() => await _guest.GetFromJsonAsync<JsonElement>(_url + "api/menu.php?t=tok5");

    private async Task GuestPostAsync(string path, object body) =>
        (await _guest.PostAsJsonAsync(_url + path, body)).EnsureSuccessStatusCode();

    [Fact]
    public async Task MenuAndTablesReachTheSite_AndAPriceChangeIsPushedAgain()
    {
        await TickAsync();
        Assert.StartsWith("Ulangan", _bridge.Status);
        var menu = await GuestMenuAsync();
        Assert.Equal(5, menu.GetProperty("table").GetInt32());
        var items = menu.GetProperty("categories")[0].GetProperty("items").EnumerateArray().ToList();
        Assert.Equal([35000m, 5000m, 8000m], items.Select(i => i.GetProperty("price").GetDecimal()));
        Assert.True(items[2].GetProperty("stop").GetBoolean());

        // A price changed in the store reaches the site on the next round, so the bridge notices
        // menu changes between rounds.
        _repo.Update(d => { d.Menu[0].Price = 40000; return true; });
        await TickAsync();
        Assert.Equal(40000m, (await GuestMenuAsync()).GetProperty("categories")[0].GetProperty("items")[0].GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task AGuestOrder_LandsInTheTablesOpenOrderOnceAndIsPrinted()
    {
        // The table already has an open order with one Osh. The guest's two Osh are added to that
        // line, giving 3, and Choy becomes a new line.
        _repo.Update(d => { d.Tables.Add(new TableOrder { TableNo = 5, Waiter = "Ali", Lines = [new OrderLine { MenuItemId = 1, Name = "Osh", Price = 35000, Qty = 1, StockAppliedQty = 1 }] }); return true; });
        LicenseGate.Update("PRO", 0, true);
        _bridge.Start();
        await Until(() => _bridge.Status.StartsWith("Ulangan"));
        await GuestPostAsync("api/order.php", new { t = "tok5", items = new[] { new[] { 1, 2 }, new[] { 2, 1 } } });
        // Asks the running bridge for another round so the posted order is fetched; Until then
        // waits for the ticket.
        _bridge.RequestResync();
        await Until(() => _tickets.Count > 0);
        // The loop is stopped before the manual TickAsync below so the two cannot overlap. That
        // extra round must not print the order a second time.
        _bridge.Dispose();

        var ticket = Assert.Single(_tickets);
        Assert.Equal(5, ticket.TableNo);
        Assert.Equal(["Osh x2", "Choy x1"], ticket.Lines.Select(l => $"{l.Name} x{l.Qty}"));
        await TickAsync();
        var order = Assert.Single(_repo.Load()!.Tables);
        Assert.Equal(["Osh 3", "Choy 1"], order.Lines.Select(l => $"{l.Name} {l.Qty}"));
        Assert.Single(_tickets);
    }

    [Fact]
    public async Task WaiterCallAndBillRequest_BecomeQrCalls()
    {
        await TickAsync();
        await GuestPostAsync("api/call.php", new { t = "tok5", type = "waiter" });
        await GuestPostAsync("api/call.php", new { t = "tok5", type = "bill" });
        await TickAsync();
        var data = _repo.Load()!;
        Assert.Equal(["5 waiter", "5 bill"], data.QrCalls.Select(c => $"{c.TableNo} {c.Type}"));
        Assert.Empty(data.Tables);
    }

    [Fact]
    public async Task AWrongSecret_ShowsInStatusAndChangesNothing()
    {
        await TickAsync();
        await GuestPostAsync("api/order.php", new { t = "tok5", items = new[] { new[] { 1, 1 } } });
        // With a secret the site does not accept, nothing is applied and the event cursor
        // QrLastEventId stays 0.
        _node.QrMenuSecret = new string('0', 64);
        await TickAsync();
        Assert.Contains("sir mos emas", _bridge.Status);
        var data = _repo.Load()!;
        Assert.Empty(data.Tables);
        Assert.Equal(0, data.QrLastEventId);
        Assert.Empty(_tickets);
    }

    [Fact]
    public async Task ReconnectAfterARefusedSecret_RegistersAnewAndRestartsTheMiniAppCursor()
    {
        await TickAsync();
        // A nonzero mini-app cursor is set before the refused round. After the resync, the bridge
        // is connected again and the cursor is back at 0.
        _node.OrderBotSiteLastId = 3;
        _node.QrMenuSecret = new string('0', 64);
        await TickAsync();
        _bridge.RequestResync();
        await TickAsync();
        Assert.StartsWith("Ulangan", _bridge.Status);
        Assert.Equal(0, _node.OrderBotSiteLastId);
    }

    [Fact]
    public void ACallAfterTheSiteNumbersAnew_KeepsItsOwnId()
    {
        var data = _repo.Load()!;
        data.QrCalls.Add(new QrCall { Id = 1, TableNo = 5, Type = "waiter" });
        // Apply is called directly with an event whose id 1 matches an existing call's id. The new
        // call gets id 2 instead of sharing id 1.
        QrMenuBridgeService.Apply(data, new QrMenuBridgeService.GuestEvent(1, "bill", "tok5", []));
        Assert.Equal([1L, 2L], data.QrCalls.Select(c => c.Id));
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms and fails after 10 seconds, so a stalled bridge cannot hang the test
        // run.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "kutish muddati tugadi");
            await Task.Delay(50);
        }
    }
}

public sealed class QrMenuUrlTests
{
    /// <summary>
    /// The base is trimmed, loses its query and fragment, and ends in a slash. Text without an http
    /// or https scheme gives null.
    /// </summary>
    [Theory]
    [InlineData("https://menu.uz", "https://menu.uz/")]
    [InlineData(" http://menu.uz/qr/ ", "http://menu.uz/qr/")]
    [InlineData("https://menu.uz/qr?x=1#top", "https://menu.uz/qr/")]
    [InlineData("menu.uz", null)]
    [InlineData("ftp://menu.uz", null)]
    public void NormalizeUrl_GivesTheBaseEndingInSlash(string? url, string? expected) =>
        Assert.Equal(expected, QrMenuBridgeService.NormalizeUrl(url));
}

using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CYLABEX.Courier.Core;
using CYLABEX.Models;
using CYLABEX.Services;
using CYLABEX.Stubs.CourierBridge;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>CourierBridgeService over a temporary database against the CourierBridge stand-in.</summary>
[Collection("LicenseGate")]
public sealed class CourierBridgeTests : IAsyncLifetime
{
    private readonly WebApplication _bridge = CourierBridgeServer.Build("http://127.0.0.1:0");
    private readonly HttpClient _phone = new();
    private readonly CountingHandler _sent = new();
    private readonly SqliteStateRepository _repo = new(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
    private readonly NodeSettings _node = new();
    private string _url = "";

    public async Task InitializeAsync()
    {
        await _bridge.StartAsync();
        _url = _bridge.Urls.First();
        LicenseGate.Update("PRO", 0, true);
        var data = new AppData();
        data.Settings.RestaurantName = "Sinov oshxonasi";
        data.Settings.CourierBridgeEnabled = true;
        data.Settings.CourierBridgeUrl = _url;
        data.Deliveries.Add(Order(1, "Yangi"));
        data.Deliveries.Add(Order(2, "Bekor qilindi"));
        data.Deliveries.Add(Order(3, "To'landi"));
        _repo.Save(data);
    }

    public async Task DisposeAsync()
    {
        _phone.Dispose();
        _sent.Dispose();
        await _bridge.DisposeAsync();
    }

    private static DeliveryOrder Order(int id, string status) => new()
    {
        Id = id, Type = "Dastavka", Customer = "Mijoz " + id, Phone = "+99890000000" + id, Address = "Chilonzor " + id,
        Status = status, DeliveryFee = 10000, CreatedAt = DateTime.Now,
        Lines = { new OrderLine { Name = "Osh", Price = 30000, Qty = 2 } }
    };

    private CourierBridgeService Service(string license = "KEY-1", NodeSettings? node = null) =>
        new(_repo, () => node ?? _node, () => { }, () => license, new HttpClient(_sent, disposeHandler: false));

    private async Task PostCourierEvent(string code, int orderId, string status)
    {
        var body = new { courier = new { id = 0, name = "Ali", phone = "+998901112233" }, change = new { orderId, status } };
        (await _phone.PostAsJsonAsync($"{_url}/api/courier/{code}/events", body)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task FirstTick_RegistersStoresCodeAndPublishesOpenOrders()
    {
        Assert.True(await Service().TickAsync());

        var code = _repo.Load()!.Settings.CourierRestaurantCode;
        Assert.NotEmpty(code);
        Assert.Equal(64, _node.CourierBridgeSecret.Length);
        var snapshot = (await _phone.GetFromJsonAsync<JsonObject>($"{_url}/api/courier/{code}/snapshot"))!;
        var order = Assert.Single(snapshot["orders"]!.AsArray())!;
        Assert.Equal(1, (int)order["id"]!);
        Assert.Equal("Chilonzor 1", (string)order["address"]!);
        Assert.Equal(70000m, (decimal)order["total"]!);
        Assert.Equal(2, (int)order["lines"]![0]!["qty"]!);
    }

    [Fact]
    public async Task CourierEvents_ReachTheirOrder_AndCursorMovesPast()
    {
        var service = Service();
        await service.TickAsync();
        var code = _repo.Load()!.Settings.CourierRestaurantCode;
        await PostCourierEvent(code, 1, "accepted");
        await PostCourierEvent(code, 1, "on_the_way");

        Assert.True(await service.TickAsync());

        var data = _repo.Load()!;
        var order = data.Deliveries.Single(d => d.Id == 1);
        Assert.Equal(OrderBotStatus.OnTheWay, OrderBotStatus.Stage(order));
        Assert.Equal("Ali", order.CourierName);
        Assert.Equal("+998901112233", Assert.Single(data.Couriers).Phone);
        Assert.Equal(2, _node.CourierLastEventId);
        Assert.False(await service.TickAsync());
    }

    [Fact]
    public async Task WrongSecretForKnownKey_ShowsUnauthorized()
    {
        await Service().TickAsync();
        using var other = Service(node: new NodeSettings { CourierBridgeSecret = "another-computer" });

        other.Start();

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!other.Status.Contains("tanimadi") && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.Contains("tanimadi", other.Status);
    }

    [Theory]
    [InlineData(false, "PRO", "O'chirilgan")]
    [InlineData(true, "", "Tarifda yo'q")]
    public async Task DisabledOrNotInPlan_SendsNothing(bool enabled, string plan, string status)
    {
        _repo.Update(d => { d.Settings.CourierBridgeEnabled = enabled; return true; });
        LicenseGate.Update(plan, 0, plan != "");
        var service = Service();

        Assert.False(await service.TickAsync());

        Assert.StartsWith(status, service.Status);
        Assert.Equal(0, _sent.Count);
    }

    private sealed class CountingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public int Count;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Count);
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>CourierBridgeSync's rules for courier events.</summary>
public sealed class CourierBridgeSyncTests
{
    [Theory]
    [InlineData("on_the_way", 1, "on_the_way", "Ali", true)]
    [InlineData("cancelled", 1, "", "", true)]
    [InlineData("cancelled", 2, "accepted", "Ali", false)]
    [InlineData("accepted", 1, "accepted", "Ali", false)]
    [InlineData("lost", 1, "accepted", "Ali", false)]
    public void ApplyEvents_SetsCourierStateByRule(string status, int courierId, string state, string name, bool changed)
    {
        var data = new AppData { Couriers = { new CourierProfile { Id = 1, Name = "Ali" }, new CourierProfile { Id = 2, Name = "Vali" } } };
        data.Deliveries.Add(new DeliveryOrder { Id = 5, CourierState = "accepted", CourierName = "Ali" });
        var e = new BridgeEvent { Id = 9, Courier = new BridgeCourier { Id = courierId }, Change = new StatusRequest { OrderId = 5, Status = status } };

        Assert.Equal(changed, CourierBridgeSync.ApplyEvents(data, new[] { e }));

        Assert.Equal((state, name), (data.Deliveries[0].CourierState, data.Deliveries[0].CourierName));
    }
}

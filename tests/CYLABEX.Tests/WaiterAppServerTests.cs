/*
 * Each test gets a fresh SQLite database seeded with one ordering role, three PIN users, a hall
 * with 10 percent service, table 3 and two menu items, plus a real WaiterAppServer on a free
 * loopback port. Tests talk to it over HTTP: logging in by PIN returns a session token, which
 * later calls send in the X-Session-Token header. Results are checked both in the repository,
 * which is read directly, and in the print requests the server hands to the recording callback.
 * xUnit builds a new instance per test, so InitializeAsync and DisposeAsync run around every test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>A real WaiterAppServer on a free loopback port over a temporary database; the print callback records.</summary>
public sealed class WaiterAppServerTests : IAsyncLifetime
{
    /// <summary>
    /// Filled by the server's print callback; locked because the server may call it on another
    /// thread.
    /// </summary>
    private readonly List<(string Role, string Text)> _printed = new();
    private SqliteStateRepository _repo = null!;
    private WaiterAppServer _server = null!;
    private HttpClient _http = null!;
    private int _port;

    public async Task InitializeAsync()
    {
        _repo = new SqliteStateRepository(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
        var data = new AppData();
        // Kitchen auto-print makes adding lines print tickets, and switching off the shift
        // requirement lets orders go through without opening a shift.
        data.Settings.AutoPrintKitchen = true;
        data.Settings.RequireOpenShift = false;
        data.Roles.Add(new RoleProfile { Id = 1, Name = "Ofitsiant", CanOrder = true });
        // Only the PIN's hash is stored; logins send the plain PIN, which PinAuthService checks
        // against it.
        data.Users.Add(new PosUser { Id = 1, Name = "Ali", PinHash = PinHasher.Hash("2580"), RoleName = "Ofitsiant" });
        data.Users.Add(new PosUser { Id = 2, Name = "Vali", PinHash = PinHasher.Hash("3691"), RoleName = "Ofitsiant" });
        data.Users.Add(new PosUser { Id = 3, Name = "Yangi", PinHash = PinHasher.Hash("4702"), RoleName = "Ofitsiant", MustChangePin = true });
        data.Halls.Add(new HallDefinition { Id = 1, ServicePercent = 10 });
        data.TableDefinitions.Add(new TableDefinition { Id = 1, Number = 3 });
        data.Menu.Add(new MenuItem { Id = 1, Category = "Taomlar", Name = "Osh", Price = 30000 });
        // Choy goes to the Bar printer group, while Osh has none and ends up on the Kitchen
        // ticket.
        data.Menu.Add(new MenuItem { Id = 2, Category = "Ichimliklar", Name = "Choy", Price = 5000, PrinterGroup = "Bar" });
        _repo.Save(data);
        // Binding to port 0 lets the OS choose a free port; the listener is then closed so the
        // server can bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        _server = new WaiterAppServer(_repo, new PinAuthService(_repo), (role, text) =>
        {
            lock (_printed) _printed.Add((role, text));
            return Task.FromResult<string?>(null);
        }, _port);
        await _server.StartAsync();
        // The trailing slash makes relative paths like api/login resolve under the root.
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// The JSON body and the session header are added only when given.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string? token = null, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        if (token != null) request.Headers.Add("X-Session-Token", token);
        return await _http.SendAsync(request);
    }

    private async Task<string> Login(string pin)
    {
        var response = await Send(HttpMethod.Post, "api/login", body: new { pin });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The login reply is JSON carrying the session token in its token property.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>
    /// The path uses the table's number, 3, not its definition Id; the body is an object with a
    /// lines array.
    /// </summary>
    private Task<HttpResponseMessage> AddLines(string token, params object[] lines) =>
        Send(HttpMethod.Post, "api/tables/3/lines", token, new { lines });

    /// <summary>
    /// Reads the saved data directly, so assertions see what the server persisted, not what it
    /// replied.
    /// </summary>
    private TableOrder? Table3() => _repo.Load()!.Tables.FirstOrDefault(t => t.IsOpen && t.TableNo == 3);

    [Fact]
    public async Task WaiterSendsTwoLinesForTable3_SavedAndTicketsPrintedByGroup()
    {
        Assert.Contains("<html", await _http.GetStringAsync("/"));
        var token = await Login("2580");
        var response = await AddLines(token, new { menuItemId = 1, qty = 2, note = "achchiq" }, new { menuItemId = 2, qty = 1 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var table = Table3()!;
        Assert.Equal("Ali", table.Waiter);
        // Each line is saved with its stock already applied for the full quantity and the new-line
        // kitchen status.
        Assert.Collection(table.Lines,
            l => Assert.Equal(("Osh", 2, 2, "YANGI", "achchiq"), (l.Name, l.Qty, l.StockAppliedQty, l.KitchenStatus, l.Note)),
            l => Assert.Equal(("Choy", 1, 1, "YANGI"), (l.Name, l.Qty, l.StockAppliedQty, l.KitchenStatus)));
        // Tickets are split by printer group: the Kitchen ticket has Osh but not Choy.
        Assert.Contains(_printed, p => p.Role == "Kitchen" && p.Text.Contains("Stol 3") && p.Text.Contains("Osh") && !p.Text.Contains("Choy"));
        Assert.Contains(_printed, p => p.Role == "Bar" && p.Text.Contains("Choy"));

        var floor = await (await Send(HttpMethod.Get, "api/tables", token)).Content.ReadFromJsonAsync<JsonElement>();
        // The floor reply nests tables under halls; here the only hall has only table 3.
        var order = floor.GetProperty("halls")[0].GetProperty("tables")[0].GetProperty("order");
        Assert.Equal("Ali", order.GetProperty("waiter").GetString());
        // Osh 2 × 30 000 = 60 000 plus Choy 5 000 gives 65 000, and the hall's 10 percent adds 6
        // 500.
        Assert.Equal(71500m, order.GetProperty("total").GetDecimal()); // 65 000 + 10% xizmat
    }

    [Fact]
    public async Task WrongPin_IsRefusedAndLocksAfterRepeatedTries()
    {
        // One fewer wrong try than the limit gives 401 each time; the try that reaches the limit
        // gets 429.
        for (var i = 1; i < PinAuthService.MaxFailedAttempts; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, "api/login", body: new { pin = "1357" })).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await Send(HttpMethod.Post, "api/login", body: new { pin = "1357" })).StatusCode);
        // Once locked, even the correct PIN is refused with 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await Send(HttpMethod.Post, "api/login", body: new { pin = "2580" })).StatusCode);
        // An unknown token is refused with 401 without any lockout response.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "api/menu", "no-such-token")).StatusCode);
    }

    [Fact]
    public async Task UserWhoMustChangePin_IsSentToTheTill()
    {
        var response = await Send(HttpMethod.Post, "api/login", body: new { pin = "4702" });
        // A user flagged to change their PIN gets 403 with a message pointing to the till instead
        // of a token.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("kassada", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OtherWaiter_AddsToTheTableOnlyWithTheRight()
    {
        // Ali's first line opens table 3 and makes him its waiter.
        Assert.Equal(HttpStatusCode.OK, (await AddLines(await Login("2580"), new { menuItemId = 1, qty = 1 })).StatusCode);
        var vali = await Login("3691");
        // Vali is refused and the table's single line keeps quantity 1.
        Assert.Equal(HttpStatusCode.Forbidden, (await AddLines(vali, new { menuItemId = 1, qty = 1 })).StatusCode);
        Assert.Equal(1, Table3()!.Lines.Single().Qty);

        // The role right is changed in storage while the server runs; the next request is expected
        // to see it.
        _repo.Update(d => d.Roles[0].CanEditOtherWaiterOrders = true);
        Assert.Equal(HttpStatusCode.OK, (await AddLines(vali, new { menuItemId = 1, qty = 1 })).StatusCode);
        var table = Table3()!;
        // Vali's Osh merges into the existing line, giving quantity 2, and the table stays Ali's.
        Assert.Equal(("Ali", 2), (table.Waiter, table.Lines.Single().Qty));
    }

    [Fact]
    public async Task Bill_PrintsOnlyWhenWaiterCanPrintBillIsOn()
    {
        var token = await Login("2580");
        await AddLines(token, new { menuItemId = 1, qty = 1 });
        // Without WaiterCanPrintBill the bill request gets 403 and nothing goes to the Cashier
        // role.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "api/tables/3/bill", token)).StatusCode);
        Assert.DoesNotContain(_printed, p => p.Role == "Cashier");

        _repo.Update(d => d.Settings.WaiterCanPrintBill = true);
        // With the setting on, the bill text goes to the Cashier role.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "api/tables/3/bill", token)).StatusCode);
        Assert.Contains(_printed, p => p.Role == "Cashier" && p.Text.Contains("HISOB") && p.Text.Contains("Osh"));
    }
}

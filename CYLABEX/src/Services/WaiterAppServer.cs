using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CYLABEX.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace CYLABEX.Services;

/// <summary>
/// Ofitsiant ilovasi: SERVER LAN'da telefon sahifasi va uning kichik JSON API'si (oddiy HTTP).
/// Ofitsiant PIN bilan kiradi, stolga buyurtma qo'shadi — kassa saqlagandek bazaga yoziladi,
/// oshxona/bar cheklari print callback orqali chiqadi.
/// </summary>
public sealed class WaiterAppServer : IAsyncDisposable
{
    private const string PageResource = "CYLABEX.WaiterApp.html";
    /// <summary>
    /// Caps the number of requested lines per call before any database work.
    /// </summary>
    private const int MaxLinesPerRequest = 100;

    private readonly SqliteStateRepository _repo;
    private readonly PinAuthService _auth;
    /// <summary>
    /// Takes a printer role and the text. Returns null on success, or an error message.
    /// </summary>
    private readonly Func<string, string, Task<string?>> _print;
    private readonly int _port;
    private WebApplication? _app;

    public bool IsRunning => _app != null;

    public WaiterAppServer(SqliteStateRepository repo, PinAuthService auth, Func<string, string, Task<string?>> print, int port)
    {
        _repo = repo;
        _auth = auth;
        _print = print;
        _port = port;
    }

    /// <summary>Telefon ochadigan manzillar: kompyuterning har bir LAN IPv4 manzili uchun bittadan.</summary>
    public static IReadOnlyList<string> LocalUrls(int port)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .Where(ip => !ip.StartsWith("169.254.", StringComparison.Ordinal))
                .Distinct()
                .Select(ip => $"http://{ip}:{port}/")
                .ToList();
        }
        catch (NetworkInformationException ex)
        {
            AppLog.Warn("IP manzillar aniqlanmadi", ex);
            return Array.Empty<string>();
        }
    }

    public async Task StartAsync()
    {
        if (_app != null) return;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ApplicationName = typeof(WaiterAppServer).Assembly.FullName, ContentRootPath = AppContext.BaseDirectory });
        // Listens on every IPv4 interface, so phones on the LAN can reach the server.
        builder.WebHost.UseUrls($"http://0.0.0.0:{_port}");
        // Requests whose body exceeds 256,000 bytes are refused.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 256_000);
        var app = builder.Build();

        app.MapGet("/", () =>
        {
            // The page is an embedded resource and is read on every request.
            using var stream = typeof(WaiterAppServer).Assembly.GetManifestResourceStream(PageResource)
                ?? throw new InvalidOperationException("Ofitsiant sahifasi topilmadi.");
            using var reader = new StreamReader(stream);
            return Results.Content(reader.ReadToEnd(), "text/html; charset=utf-8");
        });
        app.MapPost("/api/login", (WaiterLoginRequest? request, HttpContext context) =>
        {
            var result = _auth.Login(request?.Pin ?? "", context.Connection.RemoteIpAddress?.ToString() ?? "unknown");
            if (!result.Success || result.User == null)
                return Fail(result.RetryAfterSeconds > 0 ? StatusCodes.Status429TooManyRequests : StatusCodes.Status401Unauthorized, result.Error);
            // PINni almashtirish faqat kassada: bu sessiya ochiq qoldirilmaydi.
            if (result.User.MustChangePin)
            {
                _auth.Logout(result.Token);
                return Fail(StatusCodes.Status403Forbidden, "PINni almashtirish kerak. Avval kassada kirib, yangi PIN o'rnating.");
            }
            return Results.Ok(new { token = result.Token, name = result.User.Name, config = Config(_repo.Load()) });
        });
        app.MapPost("/api/logout", (HttpContext context) =>
        {
            // Needs no valid session; the header token is passed to Logout as it is.
            _auth.Logout(Token(context));
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/tables", (HttpContext context) =>
        {
            var (data, user) = Session(context);
            if (user == null) return SessionRequired();
            return Results.Ok(new
            {
                config = Config(data),
                halls = data.Halls.Where(h => h.Active).Select(h => new
                {
                    h.Id,
                    h.Name,
                    tables = data.TableDefinitions.Where(t => t.Active && t.HallId == h.Id).OrderBy(t => t.Number).Select(t =>
                    {
                        var order = data.Tables.FirstOrDefault(o => o.IsOpen && o.TableNo == t.Number);
                        return new
                        {
                            t.Number,
                            t.Name,
                            order = order == null ? null : new
                            {
                                order.Waiter,
                                mine = order.Waiter == user.Name,
                                total = OrderMath.Grand(order, ServicePercent(data, order.TableNo)),
                                lines = order.Lines.Select(l => new { l.Name, qty = l.QtyText, l.Note, l.KitchenStatus })
                            }
                        };
                    })
                })
            });
        });
        app.MapGet("/api/menu", (HttpContext context) =>
        {
            var (data, user) = Session(context);
            if (user == null) return SessionRequired();
            // Ombor tizimi yoqilgan bo'lsa donali taomlar qoldig'i ko'rsatiladi.
            var showStock = StockOps.IsActive(data.Settings);
            var items = data.Menu.Where(m => m.Active).ToList();
            var categoryOrder = data.Categories.Where(c => c.Active).OrderBy(c => c.Priority).Select(c => c.Name).ToList();
            // Groups follow active-category priority. Groups whose category is unknown or inactive
            // go last, but their active items are still listed.
            return Results.Ok(items.GroupBy(m => m.Category)
                .OrderBy(g => categoryOrder.IndexOf(g.Key) is var i && i >= 0 ? i : int.MaxValue)
                .Select(g => new
                {
                    category = g.Key,
                    items = g.Select(m => new { m.Id, m.Name, m.Price, byWeight = m.SoldByWeight, stock = showStock && !m.SoldByWeight ? m.StockQty : (int?)null })
                }));
        });
        app.MapPost("/api/tables/{tableNo:int}/lines", async (int tableNo, WaiterOrderRequest? request, HttpContext context) =>
        {
            var (_, user) = Session(context);
            if (user == null) return SessionRequired();
            // A missing body or missing lines becomes an empty list, which is answered with 400.
            return await AddLinesAsync(user, tableNo, request?.Lines ?? new());
        });
        app.MapPost("/api/tables/{tableNo:int}/bill", async (int tableNo, HttpContext context) =>
        {
            var (data, user) = Session(context);
            if (user == null) return SessionRequired();
            if (!data.Settings.WaiterCanPrintBill)
                return Fail(StatusCodes.Status403Forbidden, "Hisobni chiqarish ofitsiant ilovasi uchun o'chirilgan.");
            var order = data.Tables.FirstOrDefault(o => o.IsOpen && o.TableNo == tableNo);
            if (order == null) return Fail(StatusCodes.Status404NotFound, $"Stol {tableNo} da ochiq buyurtma yo'q.");
            var pct = ServicePercent(data, tableNo);
            var text = ReceiptFormatter.ProvisionalBill(data.Settings, $"Stol {tableNo}", order.Waiter, order.Lines, order.Subtotal,
                pct, OrderMath.Service(order.Subtotal, pct), OrderMath.Remaining(order, pct), order.DiscountAmount, 0);
            // The provisional bill goes to the "Cashier" printer role.
            var error = await _print("Cashier", text);
            return error == null ? Results.Ok(new { ok = true }) : Fail(StatusCodes.Status502BadGateway, "Hisob chiqmadi: " + error);
        });

        // If the start fails (for example, the port is busy), the host is disposed and _app stays
        // null, so StartAsync can be called again.
        try { await app.StartAsync(); }
        catch
        {
            // Port band bo'lsa — yarim ishga tushgan host qoldirilmaydi.
            await app.DisposeAsync();
            throw;
        }
        // Set only after a successful start, which is what IsRunning reports.
        _app = app;
    }

    private async Task<IResult> AddLinesAsync(PosUser user, int tableNo, List<WaiterAppSeatDraft> requested)
    {
        if (requested.Count == 0) return Fail(StatusCodes.Status400BadRequest, "Avval kamida bitta taom tanlang.");
        if (requested.Count > MaxLinesPerRequest) return Fail(StatusCodes.Status400BadRequest, "Bir martada juda ko'p pozitsiya.");
        string? error = null;
        // Used when an error is set without a status: a closed shift, a dish on STOP, or short
        // stock.
        var status = StatusCodes.Status409Conflict;
        var newLines = new List<OrderLine>();
        // Replaced inside the update by the table's existing waiter. The kitchen ticket shows that
        // name.
        string waiter = user.Name;
        // Tekshiruv va o'zgarish bitta atomik yangilashda: yarmi saqlangan buyurtma bo'lmaydi.
        var saved = _repo.Update(data =>
        {
            // The user and role are checked against the current data, not the session, so a user
            // deactivated or stripped of rights since login is refused.
            var actor = data.Users.FirstOrDefault(u => u.Id == user.Id && u.Active);
            var role = actor == null ? null : ChangeAuthorizer.RoleOf(actor, data);
            if (actor == null || role == null || !(role.CanOrder || role.CanAdmin))
            {
                (status, error) = (StatusCodes.Status403Forbidden, "Sizda buyurtma olish huquqi yo'q.");
                return false;
            }
            if (data.Settings.RequireOpenShift && !data.Shift.IsOpen)
            {
                error = "Avval kassa smenasini oching.";
                return false;
            }
            if (!data.TableDefinitions.Any(t => t.Active && t.Number == tableNo))
            {
                (status, error) = (StatusCodes.Status404NotFound, $"Stol {tableNo} topilmadi.");
                return false;
            }
            var table = data.Tables.FirstOrDefault(o => o.IsOpen && o.TableNo == tableNo);
            if (table != null && table.Waiter != actor.Name && !(role.CanEditOtherWaiterOrders || role.CanAdmin))
            {
                (status, error) = (StatusCodes.Status403Forbidden, $"Stol {tableNo} — {table.Waiter} buyurtmasi. Boshqa ofitsiant buyurtmasini o'zgartirishga huquqingiz yo'q.");
                return false;
            }
            // Hamma qatorlar tekshiriladi, keyin ombor o'zgaradi (kassa kabi).
            var wanted = new List<(MenuItem Menu, int Qty, string Note)>();
            foreach (var r in requested)
            {
                var menu = data.Menu.FirstOrDefault(m => m.Id == r.MenuItemId);
                if (menu == null || !menu.Active)
                {
                    error = menu == null ? "Taom topilmadi." : menu.Name + " hozir yo'q (STOP).";
                    return false;
                }
                // Vaznli taom grammda, donali taom donada.
                var max = menu.SoldByWeight ? WeightInput.MaxGrams : 999;
                // Only whole numbers are accepted: grams for dishes sold by weight, pieces for the
                // rest. Example: 2.5 is rejected; 999 pieces is the most.
                if (r.Qty != decimal.Truncate(r.Qty) || r.Qty < 1 || r.Qty > max)
                {
                    (status, error) = (StatusCodes.Status400BadRequest, menu.Name + ": miqdor noto'g'ri.");
                    return false;
                }
                wanted.Add((menu, (int)r.Qty, (r.Note ?? "").Trim()));
            }
            if (StockOps.IsActive(data.Settings))
            {
                // Quantities are summed per dish across all requested lines. Example: lines of 3
                // and 4 need 7 in stock.
                foreach (var g in wanted.Where(w => !w.Menu.SoldByWeight).GroupBy(w => w.Menu))
                {
                    var need = g.Sum(w => w.Qty);
                    if (g.Key.StockQty < need)
                    {
                        error = g.Key.Name + " omborda yetarli emas.\nMavjud: " + g.Key.StockQty + " dona\nKerak: " + need + " dona";
                        return false;
                    }
                }
            }
            // The table order is created only after every check passes, so a rejected request
            // leaves no empty open order.
            if (table == null)
            {
                table = new TableOrder { TableNo = tableNo, Waiter = actor.Name, OpenedAt = DateTime.Now, IsOpen = true, Lines = new() };
                data.Tables.Add(table);
            }
            waiter = table.Waiter;
            foreach (var (menu, qty, note) in wanted)
            {
                StockOps.ApplyMenuDelta(data, menu, -qty, "Stol " + tableNo + " buyurtmasi", actor.Name);
                StockOps.ApplyRecipe(data, menu, -qty, "Retsept / " + menu.Name, actor.Name);
                // Kassa qoralamasi kabi: bitta taom — bitta qator; qo'shilgan miqdor oshxonaga yangi.
                var line = table.Lines.FirstOrDefault(l => l.MenuItemId == menu.Id);
                if (line == null)
                {
                    line = new OrderLine { MenuItemId = menu.Id, Name = menu.Name, Price = menu.Price, ByWeight = menu.SoldByWeight };
                    table.Lines.Add(line);
                }
                line.Qty += qty;
                line.StockAppliedQty += qty;
                line.KitchenStatus = "YANGI";
                // An empty note keeps the line's existing note.
                if (note.Length > 0) line.Note = note;
                // Carries only the quantity added now; these lines become the kitchen ticket.
                newLines.Add(new OrderLine { MenuItemId = menu.Id, Name = menu.Name, Price = menu.Price, Qty = qty, ByWeight = menu.SoldByWeight, Note = note, KitchenStatus = "YANGI" });
            }
            data.AuditLog.Add(new AuditRecord { User = actor.Name, Action = "ORDER_SAVE", Entity = "TABLE", Detail = "Stol " + tableNo + " (ofitsiant ilovasi); " + table.Lines.Sum(x => x.Pieces) + " ta pozitsiya" });
            // The oldest records are removed from the front until the log is back at
            // AuditLogLimit.
            if (data.AuditLog.Count > ChangeAuthorizer.AuditLogLimit) data.AuditLog.RemoveRange(0, data.AuditLog.Count - ChangeAuthorizer.AuditLogLimit);
            return true;
        });
        // A null result with no error set (a failed save) returns the generic message with 409.
        if (saved == null) return Fail(status, error ?? "Buyurtma saqlanmadi. Qaytadan urinib ko'ring.");
        // Chek faqat saqlangandan keyin: oshxona saqlanmagan buyurtmani olmaydi.
        var warning = await PrintKitchenAsync(saved, tableNo, waiter, newLines);
        return Results.Ok(new { ok = true, tableNo, warning });
    }

    /// <summary>Qatorlar taomning printer guruhi bo'yicha oshxona/bar printeriga (AppStore QR cheki kabi).</summary>
    private async Task<string?> PrintKitchenAsync(AppData data, int tableNo, string waiter, List<OrderLine> lines)
    {
        if (!data.Settings.AutoPrintKitchen) return null;
        var source = $"Stol {tableNo}";
        var errors = new List<string>();
        // Grouped by the dish's printer group. A missing dish or group counts as "Kitchen", and
        // any group other than "Bar" (case-insensitive) prints to Kitchen.
        foreach (var group in lines.GroupBy(l => data.Menu.FirstOrDefault(m => m.Id == l.MenuItemId)?.PrinterGroup ?? "Kitchen"))
        {
            var role = group.Key.Equals("Bar", StringComparison.OrdinalIgnoreCase) ? "Bar" : "Kitchen";
            var text = ReceiptFormatter.KitchenTicket(data.Settings.RestaurantName, source + (role == "Bar" ? " / BAR" : ""), waiter, group.ToList());
            string? error;
            // An exception becomes an error message, so the other printer group still prints.
            try { error = await _print(role, text); }
            catch (Exception ex) { error = ex.Message; }
            if (error == null) continue;
            AppLog.Warn($"Ofitsiant ilovasi cheki chiqmadi ({source}, {role}): {error}");
            errors.Add((role == "Bar" ? "Bar" : "Oshxona") + " cheki chiqmadi: " + error);
        }
        return errors.Count == 0 ? null : string.Join("\n", errors);
    }

    private static decimal ServicePercent(AppData data, int tableNo)
    {
        var td = data.TableDefinitions.FirstOrDefault(t => t.Number == tableNo);
        var hall = td == null ? null : data.Halls.FirstOrDefault(h => h.Id == td.HallId);
        // The hall's percent applies whenever the hall exists, even when it is 0. Otherwise the
        // global setting applies.
        return hall == null ? data.Settings.ServicePercent : hall.ServicePercent;
    }

    private static WaiterAppConfig Config(AppData? data) =>
        new() { Enabled = data?.Settings.WaiterAppEnabled ?? false, CanBill = data?.Settings.WaiterCanPrintBill ?? false };

    private static string Token(HttpContext context) => context.Request.Headers["X-Session-Token"].ToString();

    private (AppData Data, PosUser? User) Session(HttpContext context)
    {
        // With no stored data, handlers see an empty AppData rather than null.
        var data = _repo.Load() ?? new AppData();
        var user = _auth.ResolveSession(Token(context), data);
        // A user who must change their PIN counts as having no session, even with a valid token.
        return (data, user?.MustChangePin == true ? null : user);
    }

    private static IResult SessionRequired() => Fail(StatusCodes.Status401Unauthorized, "Sessiya tugagan. PIN bilan qayta kiring.");

    private static IResult Fail(int status, string error) => Results.Json(new { error }, statusCode: status);

    public async ValueTask DisposeAsync()
    {
        var app = _app;
        if (app == null) return;
        // Cleared before stopping, so a second DisposeAsync returns at once.
        _app = null;
        // A graceful stop gets 2 seconds. A failure is logged and the host is still disposed.
        try { await app.StopAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { AppLog.Warn("Ofitsiant ilovasini to'xtatishda xato", ex); }
        await app.DisposeAsync();
    }
}

public sealed class WaiterLoginRequest
{
    public string Pin { get; set; } = "";
}

public sealed class WaiterOrderRequest
{
    public List<WaiterAppSeatDraft> Lines { get; set; } = new();
}

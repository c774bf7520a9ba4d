/*
 * Runs a local web server on the cashier machine that LAN clients use to read and save shared
 * state, sign in by PIN, pair couriers and queue receipt prints, plus a UDP responder that lets
 * clients find it. StartAsync builds the Kestrel app, installs one middleware that checks the
 * X-Api-Key header, the license and the client quota on /api paths, maps the endpoints, then
 * starts the print worker and the discovery loop. Print requests go into an unbounded channel
 * drained by a single background task, and their status sits in a dictionary that clients poll by
 * id. DisposeAsync cancels both loops, closes the UDP socket and stops the app.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using CYLABEX.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CYLABEX.Services;

/// <summary>
/// Owns the web app, the UDP socket and the print worker task; StartAsync brings them up and
/// DisposeAsync releases them.
/// </summary>
public sealed class LocalApiServer : IAsyncDisposable
{
    /// <summary>
    /// Default UDP port for discovery; passing 0 as discoveryPort makes StartDiscovery return
    /// without opening a socket.
    /// </summary>
    public const int DiscoveryPort = 5089;
    // Printerga yuboriladigan matn uchun cheklov — kassir ixtiyoriy katta matn
    // yuborib printerni/RAMni to'yintirmasligi uchun.
    private const int MaxPrintTextLength = 20_000;

    private readonly SqliteStateRepository _repo;
    private readonly int _port;
    private readonly string _apiKey;
    private readonly Func<bool> _isLicensed;
    private readonly int _discoveryPort;
    // null bo'lsa — HTTP; bo'lsa — HTTPS + sertifikat pinning.
    private readonly X509Certificate2? _certificate;
    private readonly string _thumbprint;
    private WebApplication? _app;
    private UdpClient? _discoveryUdp;
    private CancellationTokenSource? _discoveryCts;
    private Task? _discoveryTask;
    private CancellationTokenSource? _printCts;
    private Task? _printTask;
    public PinAuthService Auth { get; }
    /// <summary>
    /// Unbounded, so the print endpoint never waits for room; the only reader is the loop in
    /// StartPrintWorker.
    /// </summary>
    private readonly Channel<QueuedPrintJob> _printQueue = Channel.CreateUnbounded<QueuedPrintJob>();
    /// <summary>
    /// Keyed by job id; entries are replaced on every status change and dropped by
    /// PruneOldPrintStates once older than PrintStateTtl.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrintState> _printStates = new();
    /// <summary>
    /// Last time a 401 was logged per remote IP, read and written only by LogUnauthorized.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _unauthorizedLogged = new();
    private readonly Func<int> _maxClients;
    private readonly object _clientsGate = new();
    /// <summary>
    /// A plain Dictionary, so every read and write goes through a lock on _clientsGate.
    /// </summary>
    private readonly Dictionary<string, DateTime> _activeClients = new(); // POS IP -> oxirgi faol vaqt
    private static readonly TimeSpan PrintStateTtl = TimeSpan.FromMinutes(15);

    public LocalApiServer(SqliteStateRepository repo, int port, string apiKey,
        Func<bool>? isLicensed = null, int discoveryPort = DiscoveryPort, PinAuthService? auth = null,
        X509Certificate2? certificate = null, Func<int>? maxClients = null)
    {
        // The delegate is called on each admission, so the default picks up a changed
        // LicenseGate.MaxClients without restarting the server.
        _maxClients = maxClients ?? (() => LicenseGate.MaxClients);
        _certificate = certificate;
        _thumbprint = certificate == null ? "" : LanCertificate.Thumbprint(certificate);
        Auth = auth ?? new PinAuthService(repo);
        _discoveryPort = discoveryPort;
        // Without a supplied check, the 30-second cached license check from CachedLicenseCheck is
        // used.
        _isLicensed = isLicensed ?? CachedLicenseCheck();
        // Every protected /api call is compared with this key, so an empty or whitespace key is
        // refused at construction.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("API kalit bo'sh bo'lishi mumkin emas.", nameof(apiKey));
        _repo = repo;
        _port = port;
        _apiKey = apiKey;
    }

    // Har so'rovda fayl + imzo + HMAC o'qilmaydi — 30 s'da bir marta tekshiriladi.
    private static Func<bool> CachedLicenseCheck()
    {
        // These locals are captured by the returned closure, so each server instance gets its own
        // cache.
        var gate = new object();
        // DateTime.MinValue makes the first call always load the license. Example: load at T, a
        // call at T+10 s returns the cached value, a call at T+31 s loads again.
        var checkedAt = DateTime.MinValue;
        var licensed = false;
        return () =>
        {
            // The lock keeps checkedAt and licensed updated together and lets only one thread
            // reload at a time.
            lock (gate)
            {
                if (DateTime.UtcNow - checkedAt > LicenseCacheTtl)
                {
                    licensed = LicenseService.IsUsableOffline(LicenseService.LoadCached());
                    checkedAt = DateTime.UtcNow;
                }

                return licensed;
            }
        };
    }

    // Noto'g'ri kalitni sekundiga ko'p yuborib log'ni to'ldirmaslik uchun — IP'ga
    // daqiqada bir marta; ogohlantirish bruteforce toza qolmasligi uchun saqlanadi.
    private void LogUnauthorized(HttpContext context)
    {
        // Requests with no known remote address all share the "?" key and so one throttle slot.
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "?";
        var now = DateTime.UtcNow;
        if (_unauthorizedLogged.TryGetValue(ip, out var last) && now - last < TimeSpan.FromMinutes(1))
            return;
        _unauthorizedLogged[ip] = now;
        AppLog.Warn($"API: ruxsatsiz so'rov {ip} {context.Request.Method} {context.Request.Path}");
    }

    // Omma uchun kassa chegarasi (tarif bo'yicha): faol POS IP'lari soni cheklanadi.
    // Loopback (o'z kassir mashinasi tekin) va GET /api/ping (loopback aniqlash) sanalmaydi.
    internal bool TryAdmitClient(IPAddress? address, out int limit)
    {
        // limit is filled in even for loopback callers, because the middleware puts it into the
        // CLIENT_LIMIT message.
        limit = _maxClients();
        if (address == null || IPAddress.IsLoopback(address)) return true;
        var ip = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        var now = DateTime.UtcNow;
        lock (_clientsGate)
        {
            // Clients idle longer than ClientActiveWindow are removed first; ToList copies the
            // keys so the dictionary can be changed inside the loop.
            foreach (var stale in _activeClients.Where(c => now - c.Value > ClientActiveWindow)
                                                .Select(c => c.Key).ToList())
                _activeClients.Remove(stale);
            // A known IP is always re-admitted, even at the limit. Example: limit 2 with A and B
            // active, A is refreshed but C is refused until A or B has been idle 15 minutes.
            if (!_activeClients.ContainsKey(ip) && _activeClients.Count >= limit)
            {
                AppLog.Warn($"API: {ip} rad etildi — tarif bo'yicha kompyuterlar soni tugagan ({_activeClients.Count}/{limit}).");
                return false;
            }
            // Refreshes the last-seen time, which keeps this IP's slot alive for another window.
            _activeClients[ip] = now;
            return true;
        }
    }
    /// <summary>
    /// Counts only clients seen within the window without pruning, so it can be lower than the
    /// dictionary's size.
    /// </summary>
    public int ActiveClientCount
    {
        get
        {
            var now = DateTime.UtcNow;
            lock (_clientsGate)
                return _activeClients.Count(c => now - c.Value <= ClientActiveWindow);
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Once a server has been started, further calls do nothing.
        if (_app != null)
            return;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ApplicationName = typeof(LocalApiServer).Assembly.FullName, ContentRootPath = AppContext.BaseDirectory });
        // Sertifikat bo'lsa — HTTPS; null bo'lsa — HTTP.
        if (_certificate != null)
        {
            var cert = _certificate;
            // HTTPS listens on every interface on _port with the given certificate.
            builder.WebHost.ConfigureKestrel(o => o.ListenAnyIP(_port, l => l.UseHttps(cert)));
        }
        else
        {
            builder.WebHost.UseUrls($"http://0.0.0.0:{_port}");
        }
        // Raises Kestrel's request body limit to 200,000,000 bytes so large /api/data posts are
        // accepted.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 200_000_000);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.WriteIndented = false);
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // Paths outside /api pass straight through; /api/ping and /api/hello need no key, and
            // all other /api paths do.
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") &&
                !path.Equals("/api/ping", StringComparison.OrdinalIgnoreCase) &&
                !path.Equals("/api/hello", StringComparison.OrdinalIgnoreCase))
            {
                // A missing header reads as an empty string and fails the comparison, giving 401
                // with API_KEY_INVALID.
                if (!LanSecurity.KeysEqual(_apiKey, context.Request.Headers["X-Api-Key"].ToString()))
                {
                    LogUnauthorized(context);
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { error = "API_KEY_INVALID" });
                    return;
                }
                // Tarif yo'q / muddat o'tgan — ishchi API o'chadi (lokal saqlash baribir ishlaydi).
                // Faqat ishchi endpointlar; /api/license — kim-ekanini va friendly xabarni qaytaradi.
                var worksApi = path.StartsWithSegments("/api/data") ||
                               path.StartsWithSegments("/api/archive") ||
                               path.StartsWithSegments("/api/print") ||
                               path.StartsWithSegments("/api/revision") ||
                               path.StartsWithSegments("/api/login") ||
                               path.StartsWithSegments("/api/users") ||
                               path.StartsWithSegments("/api/couriers");
                // The license check runs before admission, so an unlicensed request never takes a
                // client slot.
                if (worksApi && !_isLicensed())
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new { error = "LICENSE_INVALID" });
                    return;
                }
                // Kassa chegarasi (tarif bo'yicha) — faqat ishchi endpointlar.
                if (worksApi && !TryAdmitClient(context.Connection.RemoteIpAddress, out var clientLimit))
                {
                    // The quota refusal uses 403 like the license refusal but a distinct
                    // CLIENT_LIMIT code, so clients can tell them apart.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new
                    {
                        error = "CLIENT_LIMIT",
                        message = $"Tarif bo'yicha kompyuterlar soni tugadi ({LicenseGate.Info.Name}: kassa + {clientLimit} ta qo'shimcha kompyuter). " +
                                  "Ko'proq kompyuter uchun tarifni o'zgartiring: Telegram @pos_support_example · +000 00 000 00 00"
                    });
                    return;
                }
            }
            // Reached only for paths outside /api, the exempt paths, or requests that passed every
            // check above.
            await next();
        });
        // Sertifikat pinning: thumbprint va API kalit bilan imzolangan nonce isboti qaytariladi.
        app.MapGet("/api/hello", (string nonce) =>
            !string.IsNullOrWhiteSpace(nonce) && nonce.Length <= 64
                ? Results.Ok(new LanPinningHandler.HelloResponse
                {
                    Thumbprint = _thumbprint,
                    Proof = LanSecurity.CertificateProof(_apiKey, nonce, _thumbprint),
                })
                : Results.BadRequest());
        // Needs no key and is not counted against the client limit, so any client can test
        // reachability.
        app.MapGet("/api/ping", () => Results.Ok(new { ok = true, service = "CYLABEX", utc = DateTime.UtcNow }));
        // Client litsenziya statusini shu orqali oladi.
        app.MapGet("/api/license", () =>
        {
            // Reads the cached license state directly on every call, not through the 30-second
            // delegate.
            var state = LicenseService.LoadCached();
            return Results.Ok(new
            {
                valid = LicenseService.IsUsableOffline(state),
                restaurant = state.Restaurant,
                plan = state.Plan,
                expiresAt = state.ExpiresAt,
                maxClients = LicensePlans.MaxClients(state.Plan, state.MaxClients),
                message = state.Message
            });
        });
        // Arxiv: to'lovlar diapazoni — oraliq 400 kundan oshmasligi kerak.
        app.MapGet("/api/archive/payments", (DateTime from, DateTime to) =>
            to > from && (to - from).TotalDays <= 400
                ? Results.Ok(_repo.LoadArchivedPayments(from, to))
                : Results.BadRequest(new { error = "RANGE_INVALID" }));
        // Clients poll this cheap revision number to decide whether to reload the full data.
        app.MapGet("/api/revision", () => Results.Ok(new RevisionResponse { Revision = _repo.GetRevision() }));
        // Returns 404 when the repository holds no data yet.
        app.MapGet("/api/data", () =>
        {
            var data = _repo.Load();
            if (data == null)
                return Results.NotFound();
            // Xodimlar tizimga PIN bilan kiradi — hashlarni client'ga berish shart emas.
            PinAuthService.StripPinHashes(data);
            return Results.Ok(data);
        });
        // Checks run in order: body present, client data version, session, then the
        // revision-checked save; an outdated client gets 409 before any session check.
        app.MapPost("/api/data", (DataSaveRequest request, HttpContext context) =>
        {
            if (request?.Data == null)
                return Results.BadRequest(new { error = "DATA_REQUIRED" });
            // Versiya nomuvofiqligi: eski CLIENT xato modelida saqlasa — rad (ma'lumot buzilishi olidi).
            if (DataCompatibility.IsClientOutdated(request.ClientDataVersion))
            {
                AppLog.Warn($"Eski CLIENT saqlashi rad etildi (format {request.ClientDataVersion}, server {DataMigrator.CurrentDataVersion}).");
                return Results.Json(new
                {
                    error = "CLIENT_OUTDATED",
                    message = "Bu kompyuterdagi CYLABEX eski. Ma'lumot buzilmasligi uchun saqlash rad etildi — CYLABEX'ni SERVER bilan bir xil versiyaga yangilang."
                },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Sessiya talab qilinadi — foydalanuvchi va rol server tomonda aniqlanadi.
            var actor = Auth.ResolveSession(context.Request.Headers["X-Session-Token"].ToString());
            // An unknown or expired token yields 401 SESSION_REQUIRED and nothing is saved.
            if (actor == null)
                return Results.Json(new { error = "SESSION_REQUIRED" }, statusCode: StatusCodes.Status401Unauthorized);

            // Authorize delegate oxirgi qayta-o'qilgan (stored) holatga qarshi baholaydi.
            // Noma'lum format tashlaydi → yagona holat mapping'i.
            try
            {
                // SaveIfRevision returns null when ExpectedRevision is stale; exceptions thrown
                // inside the callback leave the call and reach the catch blocks below.
                var saved = _repo.SaveIfRevision(request.Data, request.ExpectedRevision, (incoming, stored) =>
                {
                    // PIN hashlar doim chaqiruvchining berganidan emas — oxirgi qayta-o'qilgan
                    // (stored) holatdan olinadi.
                    PinAuthService.PreserveStoredPins(incoming, stored);
                    // Rol-asosli cheklov.
                    ChangeAuthorizer.Authorize(stored, incoming, actor);
                });
                // On a stale revision the current revision is sent back with 409, so the client
                // can reload and retry.
                return saved != null
                    ? Results.Ok(new RevisionResponse { Revision = saved.Revision })
                    : Results.Conflict(new { error = "REVISION_CONFLICT", revision = _repo.GetRevision() });
            }
            catch (NewerDataFormatException ex) { return Results.Json(new { error = "NEWER_DATA_FORMAT", message = ex.Message }, statusCode: StatusCodes.Status409Conflict); }
            catch (UnauthorizedChangeException ex)
            {
                // actor is non-null here because the null case returned earlier.
                AppLog.Warn($"Ruxsatsiz o'zgarish rad etildi ({actor.Name}): {ex.Message}");
                return Results.Json(new { error = "FORBIDDEN_CHANGE", message = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
        });
        // PIN bilan kirish; so'rov kelgan manzil ham uzatiladi.
        app.MapPost("/api/login", (LoginRequest? request, HttpContext context) =>
        {
            // The remote IP goes to Login with the attempt, or "unknown" when the address is
            // missing; a missing PIN is passed as an empty string.
            var kiruvchi = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            return Results.Ok(Auth.Login(request?.Pin ?? "", kiruvchi));
        });
        app.MapPost("/api/logout", (LogoutRequest? request) =>
        {
            // A missing body passes a null token through, and the call always answers 200.
            Auth.Logout(request?.Token);
            return Results.Ok();
        });
        // A null body gives 400; otherwise whatever SetPin returns is sent as a 200 body.
        app.MapPost("/api/users/pin", (SetPinRequest? request) =>
            request == null ? Results.BadRequest(new { error = "REQUEST_REQUIRED" }) : Results.Ok(Auth.SetPin(request)));
        // Kuryer uchun ulanish kodi yaratiladi.
        app.MapPost("/api/couriers/paircode", (CourierPairCodeRequest? request) =>
            request == null
                ? Results.BadRequest(new { error = "REQUEST_REQUIRED" })
                : Results.Ok(CourierPairing.CreateCode(_repo, Auth.ResolveSession(request.Token), request.CourierId,
                    DateTime.UtcNow)));
        // Validation order: text present, text length, role, stored data, configured printer; only
        // then is the job queued.
        app.MapPost("/api/print", async (PrintJobRequest? job) =>
        {
            if (job == null || string.IsNullOrWhiteSpace(job.Text))
                return Results.BadRequest(new { error = "PRINT_TEXT_REQUIRED" });
            if (job.Text.Length > MaxPrintTextLength)
                return Results.BadRequest(new { error = "PRINT_TEXT_TOO_LONG" });
            // The role is matched case-insensitively but the canonical spelling is queued, so
            // "kitchen" becomes "Kitchen".
            var canonicalRole = PrintRoles.FirstOrDefault(r => r.Equals(job.Role, StringComparison.OrdinalIgnoreCase));
            if (canonicalRole == null)
                return Results.BadRequest(new { error = "PRINT_ROLE_INVALID" });
            var serverData = _repo.Load();
            if (serverData == null)
                return Results.NotFound();
            // The printer is checked here and again in ProcessPrintJob, since settings may change
            // before the worker reaches the job.
            if (string.IsNullOrWhiteSpace(ResolvePrinter(serverData, canonicalRole)))
                return Results.BadRequest(new { error = "PRINTER_NOT_CONFIGURED" });

            // Old states are pruned only when a new job is posted.
            PruneOldPrintStates();
            // Copies are clamped to 1–5, so 0 becomes 1 and 9 becomes 5.
            var queued = new QueuedPrintJob(Guid.NewGuid().ToString("N"), canonicalRole, job.Text, Math.Clamp(job.Copies, 1, 5));
            var status = new PrintJobStatusResponse
            {
                Id = queued.Id,
                Status = "Queued",
                Message = "Printer navbatiga qo'shildi."
            };
            // The state is stored before the job is written to the channel, so a poll right after
            // the 202 finds it.
            _printStates[queued.Id] = new PrintState(status, DateTime.UtcNow);
            await _printQueue.Writer.WriteAsync(queued);
            // Answers 202 with the poll URL and the initial Queued status.
            return Results.Accepted("/api/print/" + queued.Id, status);
        });
        // Returns 404 for unknown ids and for states already pruned.
        app.MapGet("/api/print/{id}", (string id) =>
            _printStates.TryGetValue(id, out var state) ? Results.Ok(state.Status) : Results.NotFound());
        // _app is set before starting, so a later DisposeAsync can stop it; the worker and
        // discovery start only after Kestrel is up.
        _app = app;
        await app.StartAsync(ct);
        StartPrintWorker();
        StartDiscovery();
    }

    // Reflection yo'q — roli nomi → printer nomi.
    internal static string ResolvePrinter(AppData data, string role)
    {
        // Any role other than Kitchen or Bar falls through to the cashier printer; callers pass
        // only canonical roles.
        if (role.Equals("Kitchen", StringComparison.OrdinalIgnoreCase)) return data.Settings.KitchenPrinter;
        if (role.Equals("Bar", StringComparison.OrdinalIgnoreCase)) return data.Settings.BarPrinter;
        return data.Settings.CashierPrinter;
    }

    // Ruxsat etilgan printer rollari (kanonik yozilishi).
    private static readonly string[] PrintRoles = { "Cashier", "Kitchen", "Bar" };

    /// <summary>
    /// Replaces the whole entry, which also resets UpdatedUtc and so the prune timer.
    /// </summary>
    private void SetPrintState(string id, string status, string message) =>
        _printStates[id] = new PrintState(
            new PrintJobStatusResponse { Id = id, Status = status, Message = message },
            DateTime.UtcNow);

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing from it is allowed; queued or finished
    /// states older than 15 minutes are removed alike.
    /// </summary>
    private void PruneOldPrintStates()
    {
        var minUtc = DateTime.UtcNow - PrintStateTtl;
        foreach (var pair in _printStates)
            if (pair.Value.UpdatedUtc < minUtc)
                _printStates.TryRemove(pair.Key, out _);
    }

    private static readonly TimeSpan LicenseCacheTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ClientActiveWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// One consumer task, so jobs print one at a time in the order they were queued.
    /// </summary>
    private void StartPrintWorker()
    {
        _printCts = new CancellationTokenSource();
        var ct = _printCts.Token;
        _printTask = Task.Run(async () =>
        {
            try
            {
                // The loop ends when DisposeAsync completes the writer, or throws
                // OperationCanceledException when the token is cancelled.
                await foreach (var job in _printQueue.Reader.ReadAllAsync(ct))
                    ProcessPrintJob(job);
            }
            catch (OperationCanceledException)
            {
                // Dastur yopilmoqda.
            }
        }, ct);
    }

    /// <summary>
    /// Every failure becomes a Failed state with its message, so one bad job never stops the worker
    /// loop.
    /// </summary>
    private void ProcessPrintJob(QueuedPrintJob job)
    {
        try
        {
            SetPrintState(job.Id, "Printing", "Windows printeriga yuborilmoqda.");
            // Data is reloaded at print time so the current printer settings are used.
            var data = _repo.Load() ?? throw new InvalidOperationException("Server ma'lumoti topilmadi.");
            var printerName = ResolvePrinter(data, job.Role);
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException(job.Role + " printeri sozlanmagan.");
            // Copies are sent one by one; if a later copy throws, earlier copies are already sent
            // but the job is marked Failed.
            for (var i = 0; i < job.Copies; i++)
                WindowsPrinterService.PrintForRole(printerName, job.Role, job.Text, data.Settings);
            SetPrintState(job.Id, "Succeeded", "Windows printer driveriga muvaffaqiyatli topshirildi.");
        }
        catch (Exception ex)
        {
            AppLog.Error($"Print job {job.Id} ({job.Role}) xato", ex);
            SetPrintState(job.Id, "Failed", ex.Message);
        }
    }

    private void StartDiscovery()
    {
        // A port of 0 turns discovery off.
        if (_discoveryPort == 0) return;
        try
        {
            _discoveryCts = new CancellationTokenSource();
            // If the port is taken, the constructor throws; the error is logged and the API keeps
            // running without discovery.
            _discoveryUdp = new UdpClient(_discoveryPort);
            var udp = _discoveryUdp;
            var token = _discoveryCts.Token;
            _discoveryTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await udp.ReceiveAsync(token);
                        var message = System.Text.Encoding.UTF8.GetString(result.Buffer);
                        // Packets without the prefix are dropped without a reply.
                        if (!message.StartsWith("CYLABEX_DISCOVER:", StringComparison.Ordinal))
                            continue;
                        // Faqat nonceli so'rov javob oladi; kalit hech qachon tarmoqda o'tmaydi
                        // (faqat chaqiruvchi bilgan nonce imzolanadi).
                        var nonce = message.Substring("CYLABEX_DISCOVER:".Length);
                        // Nonces shorter than 16 or longer than 64 characters get no reply; a
                        // 10-character nonce is ignored.
                        if (nonce.Length is < 16 or > 64) continue;
                        // The reply carries the HTTP port and a proof bound to the key, nonce and
                        // port for the client to check.
                        var proof = LanSecurity.DiscoveryProof(_apiKey, nonce, _port);
                        var response = System.Text.Encoding.UTF8.GetBytes($"CYLABEX_SERVER:{_port}:{proof}");
                        // The reply goes back to the endpoint the request came from.
                        await udp.SendAsync(response, response.Length, result.RemoteEndPoint);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    // DisposeAsync'da _discoveryUdp yopiladi — fon task shu yerda to'xtaydi.
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and the loop waits for the next packet.
                        AppLog.Warn("Discovery javobida xato", ex);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Error($"UDP discovery {_discoveryPort}-portda ishga tushmadi", ex);
        }
    }

    /// <summary>
    /// Order matters: cancel both loops, complete the channel, close the UDP socket to unblock
    /// ReceiveAsync, wait up to 2 s for the print worker, then stop the app within 2 s.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _discoveryCts?.Cancel();
        _printCts?.Cancel();
        // TryComplete returns false instead of throwing when the writer is already completed.
        _printQueue.Writer.TryComplete();
        _discoveryUdp?.Dispose();
        if (_printTask != null)
        {
            try { await _printTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { }
        }
        // When the server never started, only the background loops are shut down.
        if (_app == null) return;
        try { await _app.StopAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { AppLog.Warn("API server to'xtatishda xato", ex); }
        await _app.DisposeAsync();
        // Clearing _app after disposal makes a second DisposeAsync skip the stop and dispose
        // steps.
        _app = null;
    }

    // Navbatdagi print ishi.
    private sealed record QueuedPrintJob(string Id, string Role, string Text, int Copies);

    // Print ishi holati va oxirgi yangilanish vaqti.
    private sealed record PrintState(PrintJobStatusResponse Status, DateTime UpdatedUtc);
}

/*
 * Wraps the HTTP and UDP calls a terminal makes to the local SERVER computer. DiscoverServerAsync
 * finds the server's address by UDP broadcast and checks a nonce-based proof. The instance methods
 * share one HttpClient, which carries the API key header from construction and a session token set
 * later through SetSessionToken. Most calls pass a failed response to EnsureSuccessAsync, which
 * turns error markers in the body or the status code into a ServerApiException. PrintAsync submits
 * a job and then polls its status until the printer confirms, fails or the confirmation window
 * ends.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

public sealed class LocalApiClient
{
    /// <summary>
    /// Per-request limit set as the HttpClient timeout, so it applies to every single call,
    /// including each print status poll.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Overall window PrintAsync waits for the printer to confirm; the TimeoutException text at the
    /// end of PrintAsync also says 20 seconds.
    /// </summary>
    private static readonly TimeSpan PrintConfirmTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PrintPollInterval = TimeSpan.FromMilliseconds(250);
    private readonly HttpClient _http;

    public string BaseUrl { get; }

    public LocalApiClient(string baseUrl, string apiKey, string? pinnedCertificate = null, Action<string>? onPinned = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient(new LanPinningHandler(apiKey, pinnedCertificate, onPinned)) { BaseAddress = new Uri(BaseUrl + "/"), Timeout = RequestTimeout };
        // The header is added only for a non-blank key; the raw key is still handed to
        // LanPinningHandler either way.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", LanSecurity.NormalizeKey(apiKey));
        }
    }

    /// <summary>
    /// Server IP manzilini UDP broadcast orqali topadi. API kalit bo'lsa NONCE bo'yicha isbot tekshiriladi.
    /// </summary>
    public static async Task<string?> DiscoverServerAsync(string? apiKey, int expectedPort, int discoveryPort = LocalApiServer.DiscoveryPort, int timeoutMs = 1500)
    {
        // With no key the reply proof cannot be checked, so discovery is skipped entirely and the
        // caller gets null.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        using var udp = new UdpClient();
        udp.EnableBroadcast = true;
        // A fresh nonce for each call ties accepted replies to this request, because the proof
        // checked below is computed from it.
        var nonce = LanSecurity.CreateNonce();
        var request = Encoding.UTF8.GetBytes("CYLABEX_DISCOVER:" + nonce);
        await udp.SendAsync(request, request.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, discoveryPort)).ConfigureAwait(false);
        // The timeout starts after the broadcast is sent, so it bounds only the wait for replies;
        // when it fires, ReceiveAsync throws OperationCanceledException, which is caught below and
        // ends in null.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var result = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                var message = Encoding.UTF8.GetString(result.Buffer);
                // Replies from other programs on the discovery port are skipped and the loop keeps
                // listening.
                if (!message.StartsWith("CYLABEX_SERVER:", StringComparison.Ordinal))
                {
                    continue;
                }

                // A valid reply has the form "CYLABEX_SERVER:<port>:<proof>", for example
                // "CYLABEX_SERVER:5000:abc" splits into ["5000", "abc"]; a proof containing ':'
                // gives more than two parts and is rejected.
                var info = message["CYLABEX_SERVER:".Length..].Split(':');
                // Replies from a server listening on a different port than the one configured are
                // ignored rather than accepted.
                if (info.Length != 2 || !int.TryParse(info[0], out var port) || port != expectedPort)
                {
                    continue;
                }
                if (!LanSecurity.VerifyDiscoveryProof(apiKey, nonce, port, info[1]))
                {
                    AppLog.Warn($"Discovery: {result.RemoteEndPoint.Address} dan noto'g'ri isbotli javob e'tiborsiz qoldirildi.");
                    continue;
                }
                // The first reply that passes every check wins; the address comes from the UDP
                // sender, not from the message text.
                return result.RemoteEndPoint.Address.ToString();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException ex)
        {
            AppLog.Warn("Discovery: UDP xatosi", ex);
        }

        return null;
    }

    /// <summary>
    /// Reports reachability as a bool: transport errors and timeouts, including cancellation
    /// through ct, give false, while any other exception still propagates.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync("api/ping", ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public async Task<LicenseApiResponse> GetLicenseAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("api/license", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        // Unlike GetDataAsync, an empty body does not throw here but yields a license marked
        // invalid with an explanatory message.
        return await response.Content.ReadFromJsonAsync<LicenseApiResponse>(cancellationToken: ct).ConfigureAwait(false)
               ?? new LicenseApiResponse { Valid = false, Message = "Server license javobi bo'sh." };
    }

    public async Task<long> GetRevisionAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("api/revision", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync<RevisionResponse>(cancellationToken: ct).ConfigureAwait(false);
        // A missing body or missing revision is treated as a protocol error and throws.
        return result?.Revision ?? throw new InvalidOperationException("Server revision qaytarmadi.");
    }

    public async Task<AppData> GetDataAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("api/data", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<AppData>(cancellationToken: ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Server bo'sh javob qaytardi.");
    }

    public async Task PrintAsync(PrintJobRequest job, CancellationToken ct = default)
    {
        // The POST only queues the job; its response carries the job Id used for polling.
        using var response = await _http.PostAsJsonAsync("api/print", job, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        var state = await response.Content.ReadFromJsonAsync<PrintJobStatusResponse>(cancellationToken: ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Server print job ID qaytarmadi.");
        // With a 250 ms pause before each poll and a 20 s deadline, there are at most about 80
        // polls, fewer when requests themselves are slow.
        var deadline = DateTime.UtcNow + PrintConfirmTimeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PrintPollInterval, ct).ConfigureAwait(false);
            HttpResponseMessage polled;
            try { polled = await _http.GetAsync("api/print/" + Uri.EscapeDataString(state.Id), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested) { continue; }
            using var statusResponse = polled;
            if (!statusResponse.IsSuccessStatusCode)
            {
                // Error status codes during polling are skipped rather than thrown, so a transient
                // server error does not abort the wait.
                continue;
            }

            // If the status body is empty, the previous state is kept so the loop can keep its job
            // Id.
            state = await statusResponse.Content.ReadFromJsonAsync<PrintJobStatusResponse>(cancellationToken: ct).ConfigureAwait(false) ?? state;
            if (state.Status.Equals("Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (state.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Server printer xatosi: " + state.Message);
            }
        }

        throw new TimeoutException("Printer 20 soniyada tasdiq bermadi — chek holati NOMA'LUM. Qayta chiqarishdan oldin printerni tekshiring (chek kechikib chiqishi mumkin).");
    }

    public async Task<List<PaymentRecord>> GetArchivedPaymentsAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Dates use the round-trip "O" format and are escaped because that format contains ':' and
        // may contain '+', which would otherwise be mangled in the query string.
        var path = "api/archive/payments?from=" + Uri.EscapeDataString(from.ToString("O")) + "&to=" + Uri.EscapeDataString(to.ToString("O"));
        using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        // An empty body is returned as an empty list rather than an error.
        return await response.Content.ReadFromJsonAsync<List<PaymentRecord>>(cancellationToken: ct).ConfigureAwait(false) ?? new List<PaymentRecord>();
    }

    public async Task<LoginResponse> LoginAsync(string pin, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/login", new LoginRequest { Pin = pin }, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Server login javobi bo'sh.");
    }

    public async Task<SetPinResponse> SetPinAsync(SetPinRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/users/pin", request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SetPinResponse>(cancellationToken: ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Server PIN javobi bo'sh.");
    }

    public async Task<CourierPairCodeResponse> CreateCourierPairCodeAsync(CourierPairCodeRequest request, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/couriers/paircode", request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CourierPairCodeResponse>(cancellationToken: ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Server javobi bo'sh.");
    }

    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync("api/logout", new LogoutRequest { Token = token }, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
    }

    public void SetSessionToken(string token)
    {
        // Removing first keeps at most one token header; a blank token leaves the header removed,
        // which clears the session.
        _http.DefaultRequestHeaders.Remove("X-Session-Token");
        if (!string.IsNullOrWhiteSpace(token))
        {
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Session-Token", token);
        }
    }

    public async Task<long> SaveDataAsync(AppData data, CancellationToken ct = default)
    {
        // ExpectedRevision is the revision the data was loaded with, so the server can refuse the
        // save with 409 Conflict if another terminal saved first; ClientDataVersion is the client
        // data format checked against CLIENT_OUTDATED and NEWER_DATA_FORMAT.
        var save = new DataSaveRequest { ExpectedRevision = data.Revision, Data = data, ClientDataVersion = DataMigrator.CurrentDataVersion };
        // The returned revision is the server's new one, which the next save must send back
        // through data.Revision to avoid a 409 Conflict.
        using var response = await _http.PostAsJsonAsync("api/data", save, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync<RevisionResponse>(cancellationToken: ct).ConfigureAwait(false);
        return result?.Revision ?? throw new InvalidOperationException("Server saqlash javobi bo'sh.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        // Only failures read the body; a successful response is left unread for the caller to
        // deserialize.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Body markers are checked before the status code and in this order, so a SESSION_REQUIRED
        // body is always reported as an expired session with status Unauthorized, whatever code
        // the server sent.
        if (body.Contains("SESSION_REQUIRED", StringComparison.Ordinal))
        {
            throw new ServerApiException(System.Net.HttpStatusCode.Unauthorized, "Sessiya tugagan. Chiqib, PIN bilan qayta kiring.") { IsSessionExpired = true };
        }

        if (body.Contains("CLIENT_OUTDATED", StringComparison.Ordinal) || body.Contains("NEWER_DATA_FORMAT", StringComparison.Ordinal))
        {
            // Both version markers give the same exception; the server's own "message" text is
            // preferred when the body is JSON carrying one.
            throw new ServerApiException(response.StatusCode, ExtractDetail(body) ?? "CYLABEX versiyasi SERVER bilan mos emas. Dasturni yangilang.");
        }

        if (body.Contains("CLIENT_LIMIT", StringComparison.Ordinal))
        {
            throw new ServerApiException(System.Net.HttpStatusCode.Forbidden, ExtractDetail(body) ?? "Tarif bo'yicha kompyuterlar soni tugagan.");
        }

        if (body.Contains("FORBIDDEN_CHANGE", StringComparison.Ordinal))
        {
            throw new ServerApiException(System.Net.HttpStatusCode.Forbidden, ExtractDetail(body) ?? "Bu amal uchun huquqingiz yo'q.") { IsForbiddenChange = true };
        }

        // Reached only when no marker matched; for example a 409 without markers gives the
        // Conflict message, and a 500 gives "Server xatosi: 500" followed by the reason phrase.
        var message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Server API kaliti noto'g'ri yoki kiritilmagan. SERVER kompyuterida Sozlamalar > Tarmoq / Server bo'limidan kalitni oling.",
            System.Net.HttpStatusCode.Forbidden => "Kassa SERVER litsenziyasi faol emas.",
            System.Net.HttpStatusCode.Conflict => "Ma'lumot boshqa terminalda o'zgardi. Ma'lumot yangilandi, amalni qayta bajaring.",
            _ => $"Server xatosi: {(int)response.StatusCode} {response.ReasonPhrase}"
        };

        // For 400 Bad Request, the raw body is appended to the message so the server's validation
        // text reaches the user.
        var serverDetail = response.StatusCode == System.Net.HttpStatusCode.BadRequest && !string.IsNullOrWhiteSpace(body) ? message + " " + body : message;
        throw new ServerApiException(response.StatusCode, serverDetail);
    }

    private static string? ExtractDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Returns null when the body is not JSON or has no "message", so callers fall back to
            // their own message.
            return doc.RootElement.TryGetProperty("message", out var d) ? d.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/*
 * Checks a client's server certificate against a pinned SHA-256 thumbprint. With no pin, the first
 * HTTPS request runs a one-time probe that records the certificate presented. It pins that
 * certificate only if the server's hello answer matches a proof computed from the API key, a fresh
 * nonce and that thumbprint. The volatile pin is read by the validation callback, and the gate
 * makes concurrent first requests probe once.
 */
using System.Net.Http.Json;

namespace CYLABEX.Services;

/// <summary>
/// CLIENT'ning HTTPS handleri. Pin bo'lsa — faqat shu izli sertifikat qabul qilinadi. Pin yo'q
/// bo'lsa — avval /api/hello so'raladi: sertifikat izi API kalit bilan imzolangan nonce isboti
/// to'g'ri chiqsagina pin qilinadi va onPinned orqali xabar qilinadi.
/// </summary>
public sealed class LanPinningHandler : HttpClientHandler
{
    private readonly string _apiKey;
    private readonly Action<string>? _onPinned;
    private readonly SemaphoreSlim _pinGate = new(1, 1);
    private volatile string? _pin;

    public LanPinningHandler(string apiKey, string? pinnedSha256, Action<string>? onPinned)
    {
        _apiKey = apiKey ?? "";
        _onPinned = onPinned;
        _pin = string.IsNullOrWhiteSpace(pinnedSha256) ? null : pinnedSha256.Trim().ToUpperInvariant();
        // Without a pin every certificate is refused, so SendAsync must pin before the base send.
        ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            cert != null && _pin is { } pin && LanSecurity.HexEquals(pin, LanCertificate.Thumbprint(cert));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (_pin == null && request.RequestUri is { Scheme: "https" } uri)
            await PinAsync(uri, ct).ConfigureAwait(false);
        return await base.SendAsync(request, ct).ConfigureAwait(false);
    }

    private async Task PinAsync(Uri uri, CancellationToken ct)
    {
        await _pinGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, so a request that waited behind a successful probe
            // skips probing.
            if (_pin != null) return;
            if (string.IsNullOrWhiteSpace(_apiKey))
                throw new HttpRequestException("API kalit yo'q — server sertifikatini tasdiqlab bo'lmaydi.");
            // Alohida ulanish: tekshirilmagan sertifikatli ulanish asosiy pool'ga tushmasin.
            string? seen = null;
            using var probe = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                {
                    // Records whichever certificate the probe connection presents; trust comes
                    // only from the proof check below.
                    seen = cert == null ? null : LanCertificate.Thumbprint(cert);
                    return seen != null;
                },
            };
            using var http = new HttpClient(probe);
            var nonce = LanSecurity.CreateNonce();
            var hello = await http.GetFromJsonAsync<HelloResponse>(
                new Uri(uri, "/api/hello?nonce=" + nonce), ct).ConfigureAwait(false);
            // The reported thumbprint and the proof must both match what this side computes, so a
            // server without the same API key is rejected and nothing is pinned.
            if (seen == null || hello == null || !LanSecurity.HexEquals(seen, hello.Thumbprint)
                || !LanSecurity.HexEquals(LanSecurity.CertificateProof(_apiKey, nonce, seen), hello.Proof))
                throw new HttpRequestException("Server sertifikati API kalit bilan tasdiqlanmadi (kalit noto'g'ri yoki boshqa server).");
            _pin = seen;
            _onPinned?.Invoke(seen);
        }
        finally
        {
            _pinGate.Release();
        }
    }

    /// <summary>GET /api/hello javobi.</summary>
    public sealed class HelloResponse
    {
        public string Thumbprint { get; set; } = "";
        public string Proof { get; set; } = "";
    }
}

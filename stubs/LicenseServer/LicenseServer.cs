// Stand-in for the CYLABEX licence server (NodeSettings.LicenseBaseUrl): POST api/check.php and
// POST api/trial.php as LicenseService calls them. It has no key and signs nothing, so it always
// refuses: check.php answers an unsigned valid:false with a message, trial.php answers ok:false.
// LicenseService accepts only https:// URLs, so it serves HTTPS with a self-signed certificate
// made at start (Certificate); a caller must trust that certificate.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CYLABEX.Stubs.LicenseServer;

public sealed class LicenseServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    // Device id -> requests seen (check and trial), so a refusal can say how often it was asked.
    private readonly ConcurrentDictionary<string, int> _requests = new();

    private LicenseServer(WebApplication app, X509Certificate2 certificate)
    {
        _app = app;
        Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }

    public string Url { get; private set; } = "";

    /// <summary>Starts on 127.0.0.1 at the given port (0 = a free one).</summary>
    public static async Task<LicenseServer> StartAsync(int port = 0)
    {
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        var server = new LicenseServer(app, certificate);
        app.MapPost("/api/check.php", (JsonElement body) =>
        {
            var key = Read(body, "licenseKey");
            var count = server.Count(Read(body, "deviceId"));
            return Results.Json(new
            {
                valid = false,
                message = $"Litsenziya kaliti «{key}» topilmadi yoki faol emas ({count}-so'rov).",
            }, statusCode: StatusCodes.Status403Forbidden);
        });
        app.MapPost("/api/trial.php", (JsonElement body) =>
        {
            var count = server.Count(Read(body, "deviceId"));
            return Results.Json(new
            {
                ok = false,
                message = $"Bu qurilmaga bepul sinov berilmaydi ({count}-so'rov).",
            }, statusCode: StatusCodes.Status403Forbidden);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.Url = address.Replace("[::1]", "127.0.0.1").TrimEnd('/');
        return server;
    }

    /// <summary>Ends when the host shuts down (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private int Count(string deviceId) => _requests.AddOrUpdate(deviceId, 1, (_, n) => n + 1);

    private static string Read(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Certificate.Dispose();
    }
}

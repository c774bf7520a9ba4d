// Stand-in for the update server the program asks for new versions (NodeSettings.UpdateBaseUrl),
// on 127.0.0.1 only. It serves a release folder:
//   GET /manifest.json   the folder's manifest: {version, notes, files:[{path, sha256}]}
//   GET /<path>          a file of the release (paths inside the folder only)
// Publish writes manifest.json for the files in the folder, as a release would.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace UpdateServerStub;

public sealed class UpdateServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>The base URL to give the program (NodeSettings.UpdateBaseUrl).</summary>
    public string Url { get; }

    private UpdateServerHost(WebApplication app, string url) => (_app, Url) = (app, url);

    /// <summary>Serves folder on a free loopback port unless a URL is given.</summary>
    public static async Task<UpdateServerHost> StartAsync(string folder, string url = "http://127.0.0.1:0")
    {
        var app = Build(url, folder);
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new UpdateServerHost(app, address);
    }

    public static WebApplication Build(string url, string folder)
    {
        var uri = new Uri(url);
        if (!IPAddress.TryParse(uri.Host, out var ip) || !IPAddress.IsLoopback(ip))
            throw new ArgumentException("The stand-in listens on 127.0.0.1 only: " + url);
        var root = Path.GetFullPath(folder);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapGet("/{**path}", (string path) =>
        {
            var file = Path.GetFullPath(Path.Combine(root, path ?? ""));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return Results.NotFound();
            return Results.File(file, file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream");
        });
        return app;
    }

    /// <summary>Writes folder/manifest.json listing every other file of the folder with its SHA-256; returns its path.</summary>
    public static string Publish(string folder, string version, string notes)
    {
        var manifest = Path.Combine(folder, "manifest.json");
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(manifest), StringComparison.Ordinal))
            .Select(f =>
            {
                using var stream = File.OpenRead(f);
                return new { path = Path.GetRelativePath(folder, f).Replace('\\', '/'), sha256 = Convert.ToHexString(SHA256.HashData(stream)) };
            })
            .ToList();
        File.WriteAllText(manifest, JsonSerializer.Serialize(new { version, notes, files }, new JsonSerializerOptions { WriteIndented = true }));
        return manifest;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}

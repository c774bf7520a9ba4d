using System.Security.Cryptography;

namespace CYLABEX.Services;

/// <summary>
/// Downloads an update's files into a staging folder (Updates/&lt;version&gt; under the data
/// folder) before the user is asked, checking each file's SHA-256. Files already staged with the
/// right hash are not fetched again.
/// </summary>
public static class UpdatePreparer
{
    private static readonly object Gate = new();
    private static string _key = "";
    private static Task? _running;

    public static string StagingRoot => Path.Combine(AppPaths.DataRoot, "Updates");

    /// <summary>Share of the current preparation done, 0..1.</summary>
    public static double Progress { get; private set; }

    /// <summary>Raised on the download thread with the new Progress.</summary>
    public static event Action<double>? ProgressChanged;

    /// <summary>Prepares the manifest's files; a call while the same update is being (or was) prepared joins it.</summary>
    public static Task PrepareAsync(UpdateManifest manifest)
    {
        var key = manifest.BaseUrl + "|" + manifest.Version + "|" + string.Join(";", manifest.Files.Select(f => f.Path + ":" + f.Sha256));
        lock (Gate)
        {
            if (_running != null && _key == key && !_running.IsFaulted && !_running.IsCanceled) return _running;
            _key = key;
            SetProgress(0);
            _running = Task.Run(() => DownloadAsync(manifest));
            return _running;
        }
    }

    /// <summary>The staged files' paths when every file is there with its hash; otherwise null.</summary>
    public static IReadOnlyList<string>? VerifyPrepared(UpdateManifest manifest)
    {
        if (manifest.Files.Count == 0) return null;
        var paths = new List<string>();
        foreach (var file in manifest.Files)
        {
            var path = StagedPath(manifest.Version, file.Path);
            if (!IsStaged(path, file.Sha256)) return null;
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>A staged file's path inside the install folder.</summary>
    internal static string RelativePath(string stagedFile)
    {
        var rel = Path.GetRelativePath(StagingRoot, stagedFile);
        return rel[(rel.IndexOfAny(new[] { '/', '\\' }) + 1)..];
    }

    private static async Task DownloadAsync(UpdateManifest manifest)
    {
        var count = manifest.Files.Count;
        for (var i = 0; i < count; i++)
        {
            var file = manifest.Files[i];
            var target = StagedPath(manifest.Version, file.Path);
            if (!IsStaged(target, file.Sha256))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var part = target + ".part";
                var url = manifest.BaseUrl + "/" + string.Join("/", file.Path.Split('/', '\\').Select(Uri.EscapeDataString));
                string hash;
                using (var response = await UpdateService.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength ?? 0;
                    await using var input = await response.Content.ReadAsStreamAsync();
                    await using var output = File.Create(part);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        if (length > 0) SetProgress((i + Math.Min(1, done / (double)length)) / count);
                    }
                    hash = Convert.ToHexString(sha.GetHashAndReset());
                }
                if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new InvalidDataException($"{file.Path}: fayl xeshi manifestdagiga mos kelmadi — yangilanish rad etildi.");
                }
                File.Move(part, target, true);
            }
            SetProgress((i + 1.0) / count);
        }
        SetProgress(1);
    }

    private static string StagedPath(string version, string relative)
    {
        var dir = Path.GetFullPath(Path.Combine(StagingRoot, version));
        var path = Path.GetFullPath(Path.Combine(dir, relative));
        // A path leaving the staging folder would leave the install folder too.
        if (Path.IsPathRooted(relative) || !path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Yangilanish fayli yo'li noto'g'ri: " + relative);
        return path;
    }

    /// <summary>The file is there with the manifest's SHA-256.</summary>
    private static bool IsStaged(string path, string sha256)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void SetProgress(double value)
    {
        Progress = value;
        ProgressChanged?.Invoke(value);
    }
}

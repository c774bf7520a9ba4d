/*
 * Builds a small release folder, publishes it with a version and notes through UpdateServerHost,
 * serves it over local HTTP, and drives UpdateService and UpdatePreparer through the whole update
 * path. The path is: check for a manifest, prepare the files, verify them, then build the updater
 * script. Other tests check that a file changed after publishing is refused, that an empty server
 * or empty URL gives no manifest, and that only a later numeric version is offered.
 */
using CYLABEX.Services;
using UpdateServerStub;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>UpdateService and UpdatePreparer against the UpdateServer stand-in serving a release folder.</summary>
public sealed class UpdateTests
{
    /// <summary>
    /// Writes each relative path and text into a new folder, creating parent folders such as lib
    /// first so nested paths can be written.
    /// </summary>
    private static string Release(params (string Path, string Text)[] files)
    {
        var folder = TestSetup.NewFolder();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
        }
        return folder;
    }

    [Fact]
    public async Task NewerVersionIsFoundPreparedAndVerified()
    {
        var folder = Release(("CYLABEX.exe", "exe v2"), ("lib/Core.dll", "dll v2"));
        UpdateServerHost.Publish(folder, "1.10.0", "Yangi hisobotlar");
        await using var server = await UpdateServerHost.StartAsync(folder);

        // CheckAsync returns the notes and version that Publish recorded for the served folder.
        var manifest = await UpdateService.CheckAsync(server.Url);
        Assert.NotNull(manifest);
        Assert.Equal("Yangi hisobotlar", manifest.Notes);
        // 1.10.0 must beat 1.9.0, so versions are compared part by part as numbers, not as
        // strings.
        Assert.True(UpdateService.CanInstall("1.9.0", manifest));
        var progress = new List<double>();
        // The lock guards against progress being reported from another thread; the handler is
        // removed in finally because ProgressChanged is static and would otherwise outlive this
        // test.
        Action<double> onProgress = p => { lock (progress) progress.Add(p); };
        UpdatePreparer.ProgressChanged += onProgress;
        try
        {
            var first = UpdatePreparer.PrepareAsync(manifest);
            // A second call with the same manifest before awaiting returns the very same task.
            Assert.Same(first, UpdatePreparer.PrepareAsync(manifest));
            await first;
        }
        finally { UpdatePreparer.ProgressChanged -= onProgress; }
        Assert.Equal(1, progress[^1]);

        var files = UpdatePreparer.VerifyPrepared(manifest);
        Assert.NotNull(files);
        // Putting the exe first fixes the order, so the comparison does not depend on how
        // VerifyPrepared orders its list.
        Assert.Equal(new[] { "exe v2", "dll v2" }, files.OrderByDescending(f => f.EndsWith(".exe")).Select(File.ReadAllText));
        var install = Path.Combine(TestSetup.NewFolder(), "CYLABEX.exe");
        var script = UpdateService.CreateUpdaterScript(files, install);
        // Each file is copied to the same relative path beside the install target, e.g.
        // lib/Core.dll goes to the install folder's lib\Core.dll, and the script then starts the
        // installed exe.
        Assert.Contains($"copy /Y \"{files.Single(f => f.EndsWith(".dll"))}\" \"{Path.Combine(Path.GetDirectoryName(install)!, "lib", "Core.dll")}\"", script);
        Assert.Contains($"start \"\" \"{install}\"", script);

        // One extra character changes the file's hash, so verification must now fail and return
        // null.
        File.AppendAllText(files[0], "!");
        Assert.Null(UpdatePreparer.VerifyPrepared(manifest));
    }

    [Fact]
    public async Task FileWithWrongHashIsRefused()
    {
        var folder = Release(("CYLABEX.exe", "exe v3"));
        UpdateServerHost.Publish(folder, "3.0.0", "");
        // Overwriting after Publish makes the served content differ from the hash recorded in the
        // manifest.
        File.WriteAllText(Path.Combine(folder, "CYLABEX.exe"), "tampered");
        await using var server = await UpdateServerHost.StartAsync(folder);

        var manifest = await UpdateService.CheckAsync(server.Url);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePreparer.PrepareAsync(manifest!));
        Assert.Null(UpdatePreparer.VerifyPrepared(manifest!));
    }

    [Fact]
    public async Task NothingPublishedGivesNoManifest()
    {
        await using var server = await UpdateServerHost.StartAsync(TestSetup.NewFolder());
        Assert.Null(await UpdateService.CheckAsync(server.Url));
        // An empty URL also yields null rather than throwing.
        Assert.Null(await UpdateService.CheckAsync(""));
    }

    [Theory]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.10.0", "1.9.0", false)]
    [InlineData("1.0.0", "latest", false)]
    public void OnlyALaterVersionIsOfferedAndInstalled(string current, string candidate, bool newer)
    {
        Assert.Equal(newer, UpdateService.IsNewer(current, candidate));
        // A label like "latest" is not a version, so it is neither newer nor installable.
        var manifest = new UpdateManifest { Version = candidate, Files = { new UpdateFile { Path = "CYLABEX.exe", Sha256 = "00" } } };
        Assert.Equal(newer, UpdateService.CanInstall(current, manifest));
    }
}

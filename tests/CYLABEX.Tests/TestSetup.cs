using System.Runtime.CompilerServices;
using CYLABEX.Services;

namespace CYLABEX.Tests;

/// <summary>
/// Points the program's data folder at a temporary folder before any test touches it, so no test
/// reads or writes the user's real data.
/// </summary>
internal static class TestSetup
{
    // A new folder each run, so no run finds another run's database.
    public static string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "cylabex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataRoot);
        AppPaths.DataRoot = DataRoot;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(DataRoot, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        };
    }

    /// <summary>A fresh folder under the test data folder.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(DataRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/*
 * Appends one timestamped line per call to a file named for the current day; Info, Warn and Error
 * only choose the level and add the exception text, and every write goes through one lock so lines
 * from parallel callers do not interleave.
 */
namespace CYLABEX.Services;

/// <summary>
/// A daily text log under the data folder (Logs/yyyy-MM-dd.log). Logging never throws.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string Directory => Path.Combine(AppPaths.DataRoot, "Logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [{level}] {message}" + (ex is null ? "" : " | " + ex);
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // IO and access failures land in debugger output instead, so a locked or unwritable
            // log file does not reach the caller.
            System.Diagnostics.Debug.WriteLine(line);
        }
    }
}

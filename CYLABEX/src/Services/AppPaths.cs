namespace CYLABEX.Services;

/// <summary>
/// Where the program keeps its data: the database, node.json, licence cache, logs and backups.
/// </summary>
public static class AppPaths
{
    public static string DataRoot { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYLABEX");

    public static string BackupRoot => Path.Combine(DataRoot, "Backups");
}

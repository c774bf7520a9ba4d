/*
 * Loads and saves this machine's node.json under the data root. On first run, Load seeds the file
 * from node.install.json beside the executable. When the file is still missing or unreadable, it
 * writes fresh defaults, keeping a timestamped copy of a broken file. Save writes through a
 * temporary file under a lock.
 */
using System;
using System.IO;
using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

public static class NodeSettingsService
{
    private static readonly string Root = AppPaths.DataRoot;
    public static readonly string FilePath = Path.Combine(Root, "node.json");
    private static readonly object SaveGate = new();

    public static NodeSettings Load()
    {
        Directory.CreateDirectory(Root);

        // Agar kompyuterda node.json hali yo'q bo'lsa, o'rnatish paketidagi node.install.json
        // fayli node.json sifatida nusxalanadi.
        if (!File.Exists(FilePath))
        {
            string install = Path.Combine(AppContext.BaseDirectory, "node.install.json");
            if (File.Exists(install))
                try { File.Copy(install, FilePath, overwrite: true); } catch (IOException ex) { AppLog.Error("node.install.json nusxalanmadi", ex); }
        }

        try
        {
            // If there was no template or the copy failed, the file is still absent and control
            // falls through to the defaults.
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                // A file containing JSON null yields new settings that are returned without being
                // saved.
                return JsonSerializer.Deserialize<NodeSettings>(json) ?? new NodeSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error("node.json o'qilmadi, standart sozlamalar ishlatiladi", ex);
            // The suffix uses local time to the second, so separate failures keep separate copies;
            // a second failure within the same second overwrites.
            try { File.Copy(FilePath, FilePath + $".broken_{DateTime.Now:yyyyMMdd_HHmmss}", overwrite: true); }
            catch (IOException ex2) { AppLog.Warn("Buzilgan node.json nusxasi olinmadi", ex2); }
        }

        var settings = new NodeSettings();
        // The defaults overwrite a corrupt node.json. Exceptions from Save are not caught here and
        // reach Load's caller.
        Save(settings);
        return settings;
    }

    public static void Save(NodeSettings settings)
    {
        // Bir vaqtda (masalan, qo'ng'iroq oqimi va UI oqimi) ikki nusxa yozilmasin va tmp fayl ham to'qnashmasin.
        lock (SaveGate)
        {
            Directory.CreateDirectory(Root);
            string tmp = FilePath + ".tmp";
            // The temporary file has a fixed name. The lock keeps writers in this process from
            // colliding on it, but not writers in other processes.
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);   // faylni yarim qolganda node.json sinmasin deb avval yoziladi, keyin almashtiriladi
        }
    }
}

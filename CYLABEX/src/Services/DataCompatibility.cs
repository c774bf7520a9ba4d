using System.Text.Json;

namespace CYLABEX.Services;

/// <summary>
/// Guards the stored document against older programs: a document written by a newer DataVersion is
/// never overwritten, and a client built for an older DataVersion may not save over the server.
/// </summary>
public static class DataCompatibility
{
    public static bool IsClientOutdated(int clientDataVersion) => clientDataVersion < DataMigrator.CurrentDataVersion;

    public static void EnsureCanOverwrite(string? storedJson)
    {
        if (string.IsNullOrWhiteSpace(storedJson)) return;
        int version;
        try
        {
            using var doc = JsonDocument.Parse(storedJson);
            version = doc.RootElement.TryGetProperty("DataVersion", out var v) && v.TryGetInt32(out var n) ? n : 0;
        }
        catch (JsonException)
        {
            return;
        }
        if (version > DataMigrator.CurrentDataVersion)
            throw new NewerDataFormatException(version);
    }
}

public sealed class NewerDataFormatException : Exception
{
    public NewerDataFormatException(int dataVersion)
        : base($"Baza dasturning yangiroq versiyasida yozilgan (ma'lumot versiyasi {dataVersion}, bu dastur {DataMigrator.CurrentDataVersion}). Dasturni yangilang.")
    {
        DataVersion = dataVersion;
    }

    public int DataVersion { get; }
}

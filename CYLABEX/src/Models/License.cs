namespace CYLABEX.Services;

// Licence-server messages and the cached licence state. LicenseService.cs does not import
// CYLABEX.Models, so these live in CYLABEX.Services.

/// <summary>
/// Licence as last confirmed by the licence server, cached encrypted in license.dat.
/// </summary>
public sealed class LicenseState
{
    public string LicenseKey { get; set; } = "";
    public bool Valid { get; set; }
    public string Message { get; set; } = "";
    public string Restaurant { get; set; } = "";
    /// <summary>Plan code, e.g. LicenseService.TrialPlan; null when the server sent none.</summary>
    public string? Plan { get; set; }
    public int MaxClients { get; set; }
    /// <summary>The device the licence was saved on; a cache from another device is refused.</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>DateTime.MinValue (default) = never confirmed online.</summary>
    public DateTime LastOnlineCheckUtc { get; set; }
    /// <summary>Null = no end date.</summary>
    public DateTime? ExpiresAt { get; set; }
    // Signed fields exactly as the server sent them, for LicenseSignature.Verify.
    public string ExpiresRaw { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Signature { get; set; } = "";

    public bool IsTrial => string.Equals(Plan, LicenseService.TrialPlan, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whole days from today to the end date (0 on the last day); null without an end date.</summary>
    public int? DaysLeft(DateTime today) =>
        ExpiresAt is { } expires ? Math.Max(0, (expires.Date - today.Date).Days) : null;
}

/// <summary>Body of POST api/check.php.</summary>
public sealed class LicenseActivationRequest
{
    public string LicenseKey { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string AppVersion { get; set; } = "";
}

/// <summary>
/// Answer of api/check.php (and of the LAN API's api/license for a CLIENT).
/// </summary>
public sealed class LicenseApiResponse
{
    public bool Valid { get; set; }
    public string Message { get; set; } = "";
    public string Restaurant { get; set; } = "";
    public string? Plan { get; set; }
    public int MaxClients { get; set; }
    /// <summary>End date as text; parsed by LicenseService.ParseExpires.</summary>
    public string? Expires { get; set; }
    public string? Issued { get; set; }
    public string? Signature { get; set; }
}

/// <summary>Body of POST api/trial.php.</summary>
public sealed class TrialRequest
{
    public string DeviceId { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Restaurant { get; set; } = "";
}

/// <summary>Answer of api/trial.php: a trial licence key to activate, or a message.</summary>
public sealed class TrialApiResponse
{
    public bool Ok { get; set; }
    public string? LicenseKey { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Update manifest returned by UpdateService.CheckAsync.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Files to copy over the install folder, each with its SHA-256.</summary>
    public List<UpdateFile> Files { get; set; } = new();
    /// <summary>Address the manifest came from; the files are fetched beside it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string BaseUrl { get; set; } = "";
}

/// <summary>One file of an update: its path inside the install folder and its SHA-256 (hex).</summary>
public sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

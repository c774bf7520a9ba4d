namespace CYLABEX.Services;

/// <summary>Mavzu: sozlamalar taklif qiladigan ikkitasi — "light" va "dark".</summary>
public static class ThemeService
{
    /// <summary>Anything but "dark" (any case, spaces around) is the light theme.</summary>
    public static string Normalize(string? theme) =>
        string.Equals(theme?.Trim(), "dark", StringComparison.OrdinalIgnoreCase) ? "dark" : "light";
}

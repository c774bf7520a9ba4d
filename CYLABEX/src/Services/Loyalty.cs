namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Mijoz chegirmasi — sof matematika (testlanadi).
/// </summary>
public static class Loyalty
{
    /// <summary>Foizlik chegirma summasi (yaxlitlash — kassada tiyin yo'q)</summary>
    public static decimal PercentOf(decimal amount, decimal percent) =>
        amount <= 0 || percent <= 0 ? 0 : Math.Round(amount * percent / 100m, 0, MidpointRounding.AwayFromZero);
}

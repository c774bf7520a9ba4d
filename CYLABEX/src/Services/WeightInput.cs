/*
 * Converts a typed weight such as "450", "0,5kg" or "1.250кг" into whole grams, and formats grams
 * back as a kilogram string with a comma decimal.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CYLABEX.Services;

/// <summary>Vazn-toroziliganda (kg) qo'lda kiritish matnini grammga aylantiradi.</summary>
public static class WeightInput
{
    public const int MaxGrams = 100_000; // 100 kg chegarasi

    /// <summary>
    /// Group 1 is the number, with a dot or comma decimal. Group 2 is an optional unit, matched
    /// ignoring case, so "KG" is accepted.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(\d+(?:[.,]\d+)?)\s*(kg|кг|g|gr|гр|г)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Birlik ko'rsatilmaganda: kasr soni yoki 50 dan kichik son kilo deb olinadi
    // ("0.5" = 0,5 kg, "900" = 900 g). Ochiq son — grammda.
    private const int KilogramThreshold = 50;

    /// <summary>"450", "450g", "0.5", "0,5kg", "1.250кг"ni grammga o'giradi.</summary>
    public static bool TryParseGrams(string? input, out int grams)
    {
        grams = 0;
        var match = Pattern.Match(input ?? "");
        if (!match.Success) return false;
        var numberText = match.Groups[1].Value.Replace(',', '.');
        if (!decimal.TryParse(numberText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            || number <= 0)
            return false;
        var unit = match.Groups[2].Value.ToLowerInvariant();
        bool kg = unit is "kg" or "кг"
            || (unit.Length == 0 && (numberText.Contains('.') || number < KilogramThreshold));
        var value = kg ? number * 1000 : number;
        if (value < 1 || value > MaxGrams) return false;
        // Rounding goes away from zero: "0.0125" is 12.5 g and becomes 13 g. Values under 1 g were
        // already rejected.
        grams = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// FormatKg(1250) yields "1,25 kg", because the 0.### format drops trailing zeros.
    /// </summary>
    public static string FormatKg(int grams) => (grams / 1000m)
        .ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',') + " kg";
}

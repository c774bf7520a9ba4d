/*
 * Parses numbers as users type them. It strips ordinary, no-break and narrow no-break spaces plus
 * a "so'm" suffix, treats a comma as the decimal point, and parses with the invariant culture.
 * TryParseMoney first recognises thousands grouping, so "5.000" means 5000. TryParseDouble reuses
 * the decimal parser.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CYLABEX.Services;

/// <summary>Raqam/vaqt maydonlarini foydalanuvchi yozganidagidek o'qiydi.</summary>
public static class NumberParser
{
    /// <summary>
    /// The pattern is an optional minus, one to three digits not starting with 0, then one or more
    /// groups of separator plus exactly three digits. "5.000" and "1,234,567" match; "10.5" and
    /// "0.500" do not.
    /// </summary>
    private static readonly Regex ThousandsGrouped = new(@"^-?[1-9]\d{0,2}([.,]\d{3})+$", RegexOptions.Compiled);

    public static bool TryParseDecimal(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Because a comma becomes a point, "5,000" parses here as 5; grouping is understood only
        // by TryParseMoney.
        string s = text.Trim()
                       .Replace(" ", "")
                       .Replace("\u00A0", "")
                       .Replace("\u202F", "")     // mingliklar ajratuvchi (narrow nbsp) — ba'zi klaviaturalar
                       .Replace("so'm", "", StringComparison.OrdinalIgnoreCase)
                       .Replace(',', '.');

        // Bir nechta nuqtali qiymat («5.000.1») noto'g'ri son sifatida rad etiladi.
        if (s.Count(static c => c == '.') > 1) return false;

        // No thousands separators, exponent or currency symbol are allowed, so "1e3" fails.
        // Example: "12,5" becomes "12.5", which is 12.5.
        return decimal.TryParse(s, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                                NumberFormatInfo.InvariantInfo, out value);
    }

    /// <summary>Faqat so'mdagi qiymatlar uchun shakl tahlili — «5.000» ming ajratuvchi sifatida tan olinadi,
    /// «10.5» o'nlikdagi kasr qoladi.</summary>
    public static bool TryParseMoney(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string s = text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "")
                                          .Replace("so'm", "", StringComparison.OrdinalIgnoreCase);
        // Mixed separators also match and are all dropped: "1.234,567" becomes 1234567.
        if (ThousandsGrouped.IsMatch(s))
            s = s.Replace(".", "").Replace(",", "");
        // Unmatched input keeps its separator as a decimal point, so "10,5" gives 10.5.
        return TryParseDecimal(s, out value);
    }

    public static bool TryParseDouble(string? text, out double value)
    {
        value = 0;
        if (!TryParseDecimal(text, out var d)) return false;
        // The decimal-to-double conversion can round values with more significant digits than a
        // double holds.
        value = (double)d;
        return true;
    }
}

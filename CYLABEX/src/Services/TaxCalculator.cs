namespace CYLABEX.Services;

/// <summary>
/// Restoran soliq hisob-kitobi: QQS <b>narxga allaqachon qo'shilgan</b> bo'ladi.
/// </summary>
public static class TaxCalculator
{
    /// <summary>Standart QQS stavkasi.</summary>
    public const decimal DefaultVatRate = 12m;

    /// <summary>
    /// Yalpi (to'langan) summadan QQS ulushini chiqaradi: QQS narxga qo'shilgan
    /// bo'ladi, shuning uchun ajratib ko'rsatish faqat hisobot uchun.
    /// Formula: summa × stavka / (100 + stavka), eng yaqin so'mga yaxlitlanadi
    /// (o'rtadagi qiymat noldan uzoqqa).
    /// </summary>
    public static decimal VatIncluded(decimal grossAmount, decimal ratePercent)
    {
        // Zero or negative amounts and rates give no VAT rather than a negative share. Example:
        // 112 000 at 12% gives 112 000 × 12 / 112 = 12 000.
        if (grossAmount <= 0 || ratePercent <= 0) return 0m;
        // The tax is taken out of a price that already contains it, so the divisor is 100 + rate
        // and not 100. Midpoints such as 0.5 round up to 1 so no half unit is lost.
        return Math.Round(grossAmount * ratePercent / (100 + ratePercent),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>STIR — 9 xonali raqam.</summary>
    public static bool IsValidTin(string tin)
        => tin is { Length: 9 } && tin.All(char.IsAsciiDigit);

    /// <summary>МХИК — 17 xonali raqamli kod. Bo'sh bo'lsa — o'tkazib yuboriladi.</summary>
    public static bool IsValidMxik(string code)
        => string.IsNullOrEmpty(code) || (code.Length == 17 && code.All(char.IsAsciiDigit));

    /// <summary>Qadoq raqami — 10 xonagacha raqam, bo'sh bo'lishi mumkin.</summary>
    public static bool IsValidPackageCode(string code)
        => string.IsNullOrEmpty(code) || (code.Length <= 10 && code.All(char.IsAsciiDigit));
}

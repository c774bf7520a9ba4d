using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Hisob-kitob yordamchilari: yaxlitlash, xizmat haqi, chegirma, bo'lish va chek raqami.
/// </summary>
public static class OrderMath
{
    /// <summary>So'm — butun son; yarimi noldan uzoqqa yaxlitlanadi.</summary>
    public static decimal RoundSom(decimal value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Percent is clamped to 0..100 before rounding, e.g. subtotal 125 050 at 10% gives 12 505.
    /// </summary>
    public static decimal Service(decimal subtotal, decimal percent)
        => RoundSom(subtotal * Math.Clamp(percent, 0m, 100m) / 100m);

    /// <summary>
    /// Service is charged on the subtotal before the discount, e.g. 100 000 + 10 000 - 15 000 = 95
    /// 000; the result never goes below zero.
    /// </summary>
    public static decimal Grand(TableOrder order, decimal servicePercent)
        => Math.Max(0, order.Subtotal + Service(order.Subtotal, servicePercent) - order.DiscountAmount);

    /// <summary>
    /// Overpayment yields zero rather than a negative balance.
    /// </summary>
    public static decimal Remaining(TableOrder order, decimal servicePercent)
        => Math.Max(0, Grand(order, servicePercent) - order.PaidAmount);

    /// <summary>
    /// To'lanadigan summa: chegirmadan keyingi jami va yetkazib berish haqi.
    /// </summary>
    public static decimal Payable(DeliveryOrder order)
        => Math.Max(0, order.Total - order.DiscountAmount) + Math.Max(0, order.DeliveryFee);

    /// <summary>Chegirma qiymati — asosdan oshmaydi, salbiy bo'lmaydi.</summary>
    public static decimal Discount(decimal baseAmount, decimal value, bool isPercent)
    {
        // Percent discounts are clamped to 0..100; fixed discounts are only rounded, so a negative
        // value is caught by the clamp below.
        var amount = isPercent
            ? RoundSom(baseAmount * Math.Clamp(value, 0m, 100m) / 100m)
            : RoundSom(value);
        // Capped at the base, so a 50 000 discount on a 30 000 base gives 30 000; a negative base
        // gives zero.
        return Math.Clamp(amount, 0m, Math.Max(0m, baseAmount));
    }

    /// <summary>Bir mehmon ulushi; mehmonlar soni 1 dan kam bo'lsa butun qoldiq qaytadi.</summary>
    public static decimal SplitShare(decimal remaining, int guests)
        => guests < 1 ? remaining : RoundSom(remaining / guests);

    /// <summary>Keyingi chek raqami; ketma-ketlik hisoblagichini oshiradi.</summary>
    public static string NextReceiptNo(AppData data, DateTime now)
    {
        // Taking the payment count as a floor keeps numbers rising even if the stored counter lags
        // behind, e.g. sequence 3 with 7 payments gives 8, "CHK-yyyyMMdd-00008".
        data.ReceiptSequence = Math.Max(data.ReceiptSequence, data.Payments.Count) + 1;
        return $"CHK-{now:yyyyMMdd}-{data.ReceiptSequence:00000}";
    }
}

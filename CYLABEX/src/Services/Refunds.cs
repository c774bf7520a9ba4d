namespace CYLABEX.Services;

using CYLABEX.Models;

/// <summary>
/// Qaytarish (Z-hisobot prinsipi): eski chekni o'zgartirib “bekor” qilmaydi —
/// QaytarishCheki (RefundOf = asl chek) yozadi.
/// Bu sinf — qolgan mahsulotni hisoblash (pure math, testlanadi).
/// </summary>
public static class Refunds
{
    public const string ReceiptPrefix = "QAY";

    /// <summary>Chek bo'yicha qolgan (qaytarsa bo'ladigan) miqdor: asl − avval qaytarilgan.</summary>
    public static int Refundable(AppData data, PaymentRecord original, int menuItemId)
    {
        var bought = original.Lines.Where(l => l.MenuItemId == menuItemId).Sum(l => l.Qty);
        // Refund receipts that were cancelled don't count, so cancelling a refund makes its
        // quantity refundable again.
        var refunded = data.Payments
            .Where(p => !p.Cancelled && p.RefundOf == original.ReceiptNo)
            .SelectMany(p => p.Lines)
            .Where(l => l.MenuItemId == menuItemId).Sum(l => l.Qty);
        // Clamped so an over-refunded item reports 0 rather than a negative remainder.
        return Math.Max(0, bought - refunded);
    }

    /// <summary>Qatordagi miqdorning narxi (dona×narx / tarozi g×narx)</summary>
    public static decimal Amount(OrderLine line, int qty) =>
        line.ByWeight ? Math.Round(line.Price * qty / 1000m, 0, MidpointRounding.AwayFromZero) : line.Price * qty;
}

/*
 * Builds the HTML text of the channel post for a new delivery and of the test post, escaping every
 * user-supplied value and formatting sums as whole so'm with space grouping. Item lines are capped
 * at MaxLines and the remainder is reported as a count. Discount and delivery fee are printed when
 * positive, and the total comes from OrderMath.Payable rather than from the printed lines.
 */
using System.Globalization;
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Kanalga yuboriladigan xabar matni (HTML parse-mode). Pozitsiyalar ko'p
/// bo'lsa xabar 4096 belgidan oshadi — shuning uchun <b>MaxLines</b> bilan
/// kesiladi (qolganlari son bilan aytiladi).
/// </summary>
public static class TelegramMessages
{
    /// <summary>
    /// Example: an order with 45 lines prints 40 of them followed by "… yana 5 ta pozitsiya".
    /// </summary>
    private const int MaxLines = 40;
    /// <summary>
    /// Space grouping with no decimals, so 1234567 prints as "1 234 567".
    /// </summary>
    private static readonly NumberFormatInfo Som = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalDigits = 0,
    };

    /// <summary>HTML uchun majburiy belgilar (mijoz ismi/manzili HTML'ni buzib qo'ymasin).</summary>
    public static string Escape(string text)
        => (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// The "#,0" pattern takes its separator from Som, so the output does not depend on the
    /// machine's culture.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,0", Som) + " so'm";

    public static string NewDelivery(DeliveryOrder d, string restaurantName, DateTime at)
    {
        var sb = new StringBuilder();
        sb.Append("🛵 <b>Yangi dastavka #").Append(d.Id).Append("</b>\n");
        if (!string.IsNullOrWhiteSpace(restaurantName))
            sb.Append("🏪 ").Append(Escape(restaurantName)).Append('\n');
        // Invariant culture keeps the date and time separators fixed on every machine.
        sb.Append("🕒 ").Append(at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)).Append("\n\n");

        // "Dastavka #12" nomi — haqiqiy mijoz emas, shuning uchun chiqarilmaydi
        if (!string.IsNullOrWhiteSpace(d.Customer)
            && !d.Customer.StartsWith("Dastavka #", StringComparison.OrdinalIgnoreCase))
            sb.Append("👤 ").Append(Escape(d.Customer)).Append('\n');
        if (!string.IsNullOrWhiteSpace(d.Phone))
            sb.Append("📞 ").Append(Escape(d.Phone)).Append('\n');
        if (!string.IsNullOrWhiteSpace(d.Address))
            sb.Append("📍 ").Append(Escape(d.Address)).Append('\n');
        if (!string.IsNullOrWhiteSpace(d.Note))
            sb.Append("📝 ").Append(Escape(d.Note)).Append('\n');
        sb.Append('\n');

        // Weighed items show their quantity through WeightInput.FormatKg, and other items show it
        // as a plain number; item names are escaped like the header fields.
        foreach (var line in d.Lines.Take(MaxLines))
            sb.Append("• ")
              .Append(line.ByWeight ? WeightInput.FormatKg(line.Qty) : line.Qty.ToString())
              .Append(" × ").Append(Escape(line.Name))
              .Append(" — ").Append(Money(line.Sum)).Append('\n');
        if (d.Lines.Count > MaxLines)
            sb.Append("… yana ").Append(d.Lines.Count - MaxLines).Append(" ta pozitsiya\n");

        if (d.DiscountAmount > 0) sb.Append("🏷 Chegirma: −").Append(Money(d.DiscountAmount)).Append('\n');
        if (d.DeliveryFee > 0) sb.Append("🚚 Yetkazish: ").Append(Money(d.DeliveryFee)).Append('\n');
        // The total is not summed from the printed lines; OrderMath.Payable decides how the
        // discount and delivery fee combine.
        sb.Append("\n💰 <b>Jami: ").Append(Money(OrderMath.Payable(d))).Append("</b>");
        return sb.ToString();
    }

    /// <summary>"Tekshirish" tugmasidan ketadigan namunaviy xabar.</summary>
    public static string Test(string restaurantName, DateTime at)
        => "✅ <b>CYLABEX</b> — test xabar\n🏪 " + Escape(restaurantName) +
           "\n🕒 " + at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) +
           "\n\nYangi dastavkalar shu kanalga keladi.";
}

using System.Globalization;
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Smena yoki kun uchun to'liq hisobot: qanday summa, qaysi turda,
/// nechta chek, o'rtacha chek va kassa holati qayd qilinadi. Hisob-kitob yagona joyda, chek va xabarlar
/// bir xil son ko'rsatsin deb.
/// </summary>
public static class ShiftReports
{
    /// <summary>
    /// Group separator is a space and no decimals are kept, so Html turns 1234567 into "1 234 567".
    /// </summary>
    static readonly NumberFormatInfo Som = new() { NumberGroupSeparator = " ", NumberDecimalDigits = 0 };

    /// <summary>Audit'ning bildirishnoma oladigan harakatlari — shubhali kassir amallari.</summary>
    public static readonly IReadOnlyDictionary<string, string> AlertActions = new Dictionary<string, string>
    {
        ["PAYMENT_CANCEL"] = "To'lov bekor qilindi",
        ["DISCOUNT"] = "Chegirma berildi",
        ["ORDER_CANCEL"] = "Buyurtma bekor qilindi",
        ["REPRINT"] = "Chek qayta chiqarildi",
    };

    /// <summary>
    /// Appends the currency word after the grouped number, e.g. 1234567 becomes "1 234 567 so'm".
    /// Only the Telegram builders use it; PrintText takes its formatter from the caller.
    /// </summary>
    static string Html(decimal v) => v.ToString("#,0", Som) + " so'm";
    /// <summary>
    /// Every piece of free text (titles, names, details) goes through this before it is placed in
    /// an HTML Telegram message; numbers and dates do not.
    /// </summary>
    static string Esc(string s) => TelegramMessages.Escape(s);

    /// <summary>To'lovning naqd qismi — yagona to'lovda butun summaga teng, split bo'lsa haqiqiy bo'lak.</summary>
    public static decimal CashPart(PaymentRecord x) =>
        x.CashAmount == 0 && x.CardAmount == 0 ? (x.Type.Contains("Naqd", StringComparison.OrdinalIgnoreCase) ? x.Amount : 0) : x.CashAmount;

    /// <summary>
    /// When both split fields are zero, the whole Amount goes to one side by a case-insensitive
    /// substring match on Type; otherwise the split field is used as is. Example: Type "Karta",
    /// Amount 50000, split fields 0 gives card 50000 and cash 0. A type matching neither word gives
    /// 0 on both sides.
    /// </summary>
    public static decimal CardPart(PaymentRecord x) =>
        x.CashAmount == 0 && x.CardAmount == 0 ? (x.Type.Contains("Karta", StringComparison.OrdinalIgnoreCase) ? x.Amount : 0) : x.CardAmount;

    /// <summary>Kutilgan naqd — boshlang'ich zaxira + naqd savdo + kassa movement'lari.</summary>
    public static decimal ExpectedCash(AppData data, ShiftState sh)
    {
        // Non-cancelled payments from the shift's opening time onward are taken with no upper time
        // bound, each adding its CashPart.
        var cash = data.Payments.Where(x => !x.Cancelled && x.Time >= sh.OpenedAt).Sum(CashPart);
        // Cash movements are matched by shift number, not by time.
        var moves = data.CashMovements.Where(x => x.ShiftNumber == sh.Number).ToList();
        var mvIn = moves.Where(x => x.Type == "KIRIM").Sum(x => x.Amount);
        var mvOut = moves.Where(x => x.Type == "CHIQIM").Sum(x => x.Amount);
        // Example: opening 100000, cash sales 450000, KIRIM 20000, CHIQIM 70000 gives 500000.
        return sh.OpeningCash + cash + mvIn - mvOut;
    }

    /// <summary>
    /// All shift figures are gathered once into a ShiftReportData, and PrintText and ShiftTelegram
    /// only format it, so the receipt and the message show the same numbers.
    /// </summary>
    public static ShiftReportData Compute(AppData data, ShiftState sh, DateTime now)
    {
        // An open shift is reported up to now; a closed one up to ClosedAt, or now if ClosedAt is
        // null.
        var end = sh.IsOpen ? now : sh.ClosedAt ?? now;
        // Both bounds are inclusive.
        var pays = data.Payments.Where(x => !x.Cancelled && x.Time >= sh.OpenedAt && x.Time <= end).ToList();
        // Cancelled payments are picked by when they were cancelled, not when they were paid, so a
        // payment voided during this shift counts here. Ones without CancelledAt are skipped.
        var voided = data.Payments.Where(x => x.Cancelled && x.CancelledAt is { } ca && ca >= sh.OpenedAt && ca <= end).ToList();
        var moves = data.CashMovements.Where(x => x.ShiftNumber == sh.Number).ToList();

        // The fourth argument counts distinct Reference values (ReceiptNo when Reference is
        // blank), so payments sharing one reference count once. The fifth counts every payment.
        // The average is total divided by payment count through OrderMath.RoundSom, e.g. 100000
        // over 3 passes 33333.33…, and it is 0 with no payments. Expected cash is recomputed for
        // an open shift and read from the stored shift value once closed.
        var total = pays.Sum(x => x.Amount);
        return new ShiftReportData(sh, end, total,
            pays.Select(x => string.IsNullOrWhiteSpace(x.Reference) ? x.ReceiptNo : x.Reference).Distinct().Count(),
            pays.Count, pays.Sum(x => x.ServiceAmount),
            pays.Count == 0 ? 0 : OrderMath.RoundSom(total / pays.Count),
            ByType(pays),
            moves.Where(x => x.Type == "KIRIM").Sum(x => x.Amount),
            moves.Where(x => x.Type == "CHIQIM").Sum(x => x.Amount),
            voided.Count, voided.Sum(x => x.Amount),
            sh.IsOpen ? ExpectedCash(data, sh) : sh.ExpectedCash,
            pays.Sum(x => x.DiscountAmount), pays.Sum(x => x.DeliveryFee));
    }

    /// <summary>
    /// Payments are grouped by Type, with blank types under "Noma'lum". Each group sums the full
    /// Amount, so a split payment lands entirely under its Type. Groups come largest first; no
    /// payments gives an empty list.
    /// </summary>
    static List<(string Method, decimal Total)> ByType(IEnumerable<PaymentRecord> payments) =>
        payments.GroupBy(x => string.IsNullOrWhiteSpace(x.Type) ? "Noma'lum" : x.Type)
                .Select(g => (g.Key, g.Sum(x => x.Amount)))
                .OrderByDescending(x => x.Item2)
                .ToList();

    /// <summary>Smena hisoboti — POS chekka chiqariladigan matn (termal printerga mos keng).</summary>
    public static string PrintText(ShiftReportData r, string title, Func<decimal, string> money)
    {
        var sh = r.Shift;
        var sb = new StringBuilder();
        sb.AppendLine(title);
        // Rules are 32 characters wide to match the receipt width.
        sb.AppendLine(new string('=', 32));
        sb.AppendLine($"Smena #{sh.Number}");
        sb.AppendLine($"Kassir: {sh.Cashier}");
        sb.AppendLine($"Ochildi: {sh.OpenedAt:dd.MM.yyyy HH:mm}");
        sb.AppendLine($"Hisobot vaqti: {r.End:dd.MM.yyyy HH:mm}");
        sb.AppendLine(new string('-', 32));
        sb.AppendLine($"Jami tushum: {money(r.Total)}");
        sb.AppendLine($"Buyurtmalar: {r.Orders}");
        sb.AppendLine($"Cheklar: {r.Receipts}");
        sb.AppendLine($"Xizmat haqi: {money(r.Service)}");
        sb.AppendLine($"O'rtacha chek: {money(r.AverageCheck)}");
        sb.AppendLine("TO'LOV TURLARI:");
        foreach (var (m, t) in r.ByType) sb.AppendLine($"  {m}: {money(t)}");
        sb.AppendLine($"Kassa kirim: {money(r.CashIn)}");
        sb.AppendLine($"Kassa chiqim: {money(r.CashOut)}");
        sb.AppendLine($"Bekor qilingan to'lov: {r.CancelledCount} ta — {money(r.CancelledSum)}");
        sb.AppendLine(new string('-', 32));
        sb.AppendLine($"Boshlang'ich naqd: {money(sh.OpeningCash)}");
        sb.AppendLine($"Kutilgan naqd: {money(r.ExpectedCash)}");
        // Real cash and the difference exist only after closing, so an open shift prints just the
        // expected figure.
        if (!sh.IsOpen)
        {
            sb.AppendLine($"Real naqd: {money(sh.ClosingCash)}");
            sb.AppendLine($"Farq: {money(sh.Difference)}");
        }
        sb.AppendLine(new string('=', 32));
        return sb.ToString();
    }

    /// <summary>Telegram uchun smena hisoboti — to'liq, HTML formatda.</summary>
    public static string ShiftTelegram(ShiftReportData r, string title, string restaurant)
    {
        var sh = r.Shift;
        var sb = new StringBuilder();
        // Output is HTML. Dates use the invariant culture, so the format does not depend on server
        // locale.
        sb.Append("📊 <b>").Append(Esc(title)).Append(" — smena #").Append(sh.Number).Append("</b>\n");
        sb.Append("🏪 ").Append(Esc(restaurant)).Append('\n');
        sb.Append("👤 Kassir: ").Append(Esc(sh.Cashier)).Append('\n');
        sb.Append("🕒 ").Append(sh.OpenedAt.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture))
          .Append(" → ").Append(r.End.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)).Append("\n\n");

        sb.Append("💰 <b>Tushum: ").Append(Html(r.Total)).Append("</b>\n");
        sb.Append("🧾 Cheklar: ").Append(r.Receipts).Append(" • buyurtmalar: ").Append(r.Orders).Append('\n');
        sb.Append("📈 O'rtacha chek: ").Append(Html(r.AverageCheck)).Append('\n');
        foreach (var (m, t) in r.ByType) sb.Append("   • ").Append(Esc(m)).Append(": ").Append(Html(t)).Append('\n');
        // Optional lines appear only when their amount is positive, which keeps quiet shifts
        // short.
        if (r.Service > 0) sb.Append("🍽 Xizmat haqi: ").Append(Html(r.Service)).Append('\n');
        if (r.DeliveryFees > 0) sb.Append("🚚 Yetkazish: ").Append(Html(r.DeliveryFees)).Append('\n');
        if (r.Discounts > 0) sb.Append("🏷 Chegirmalar: ").Append(Html(r.Discounts)).Append('\n');
        if (r.CancelledCount > 0) sb.Append("❌ Bekor qilingan to'lov: ").Append(r.CancelledCount).Append(" ta — ").Append(Html(r.CancelledSum)).Append('\n');
        if (r.CashIn > 0 || r.CashOut > 0)
            sb.Append("💵 Kassa: kirim ").Append(Html(r.CashIn)).Append(", chiqim ").Append(Html(r.CashOut)).Append('\n');

        sb.Append("\n💵 Kutilgan naqd: ").Append(Html(r.ExpectedCash)).Append('\n');
        if (!sh.IsOpen)
        {
            sb.Append("💵 Real naqd: ").Append(Html(sh.ClosingCash)).Append('\n');
            // A negative difference (shortage) is red, a positive one yellow, zero green. The plus
            // sign is added by hand because Html only prints the minus.
            var icon = sh.Difference < 0 ? "🔴" : sh.Difference > 0 ? "🟡" : "🟢";
            sb.Append(icon).Append(" <b>Farq: ").Append(sh.Difference > 0 ? "+" : "").Append(Html(sh.Difference)).Append("</b>");
        }
        // TrimEnd drops the trailing newline left when the shift is still open.
        return sb.ToString().TrimEnd();
    }

    // ---------- Kun hisobi ----------
    public static DailyReportData Daily(AppData data, DateTime day, DateTime now)
    {
        // The window starts at midnight of the given day, whatever time it carries.
        var from = day.Date;
        // Hozirgi kun uchun — hozirgi lahzagacha; o'tgan kun uchun — kun oxirigacha.
        var to = from.AddDays(1) < now ? from.AddDays(1) : now;
        // The window is half-open: a payment exactly at midnight belongs to the next day.
        var pays = data.Payments.Where(x => !x.Cancelled && x.Time >= from && x.Time < to).ToList();
        var voided = data.Payments.Where(x => x.Cancelled && x.CancelledAt is { } ca && ca >= from && ca < to).ToList();
        // Unlike the shift report, cash movements are chosen by time rather than by shift number.
        var moves = data.CashMovements.Where(x => x.Time >= from && x.Time < to).ToList();
        var total = pays.Sum(x => x.Amount);

        // Only "Saboy" and "Dastavka" keep their own group; any other SourceType, null included,
        // falls under the hall group. Each channel counts distinct references the same way as
        // receipts and sums amounts.
        var byChannel = pays.GroupBy(x => x.SourceType switch { "Saboy" => "Saboy", "Dastavka" => "Dastavka", _ => "Zal (stollar)" })
            .Select(g => (g.Key, g.Select(p => string.IsNullOrWhiteSpace(p.Reference) ? p.ReceiptNo : p.Reference).Distinct().Count(), g.Sum(x => x.Amount)))
            .OrderByDescending(x => x.Item3).ToList();

        // Lines of kept payments are grouped by exact Name and ranked by pieces, ties broken by
        // sum, keeping at most five.
        var items = pays.SelectMany(p => p.Lines)
            .GroupBy(l => l.Name)
            .Select(g => (g.Key, g.Sum(l => l.Pieces), g.Sum(l => l.Sum)))
            .OrderByDescending(x => x.Item2).ThenByDescending(x => x.Item3).Take(5).ToList();

        // The first two arguments both receive the day's midnight.
        return new DailyReportData(
            from, from, to, total, pays.Count,
            pays.Count == 0 ? 0 : OrderMath.RoundSom(total / pays.Count),
            ByType(pays), byChannel, pays.Sum(x => x.DiscountAmount), pays.Sum(x => x.DeliveryFee),
            voided.Count, voided.Sum(x => x.Amount), items,
            moves.Where(x => x.Type == "KIRIM").Sum(x => x.Amount),
            moves.Where(x => x.Type == "CHIQIM").Sum(x => x.Amount));
    }

    /// <summary>
    /// The order of sections follows DailyReportData as built by Daily; all names and labels are
    /// escaped.
    /// </summary>
    public static string DailyTelegram(DailyReportData r, string restaurant)
    {
        var sb = new StringBuilder();
        sb.Append("📅 <b>Kunlik hisobot — ").Append(r.Day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)).Append("</b>\n");
        sb.Append("🏪 ").Append(Esc(restaurant)).Append('\n');
        // The "as of" time appears only when the window ended before the full day, which happens
        // for the current day.
        if (r.To < r.From.AddDays(1)) sb.Append("🕒 ").Append(r.To.ToString("HH:mm", CultureInfo.InvariantCulture)).Append(" holatiga\n");
        sb.Append('\n');

        // With no sales the message stops here, so cancellations and cash movements for that day
        // are not shown either.
        if (r.Receipts == 0) { sb.Append("Bu kunda savdo bo'lmadi."); return sb.ToString(); }

        sb.Append("💰 <b>Tushum: ").Append(Html(r.Total)).Append("</b>\n");
        sb.Append("🧾 Cheklar: ").Append(r.Receipts).Append(" • o'rtacha chek: ").Append(Html(r.AverageCheck)).Append('\n');
        foreach (var (m, t) in r.ByType) sb.Append("   • ").Append(Esc(m)).Append(": ").Append(Html(t)).Append('\n');
        sb.Append('\n');
        foreach (var (ch, n, s) in r.ByChannel)
            sb.Append("📦 ").Append(Esc(ch)).Append(": ").Append(n).Append(" ta — ").Append(Html(s)).Append('\n');
        if (r.DeliveryFees > 0) sb.Append("🚚 Yetkazish: ").Append(Html(r.DeliveryFees)).Append('\n');
        if (r.Discounts > 0) sb.Append("🏷 Chegirmalar: ").Append(Html(r.Discounts)).Append('\n');
        if (r.CancelledCount > 0) sb.Append("❌ Bekor qilingan to'lov: ").Append(r.CancelledCount).Append(" ta — ").Append(Html(r.CancelledSum)).Append('\n');
        if (r.CashIn > 0 || r.CashOut > 0)
            sb.Append("💵 Kassa: kirim ").Append(Html(r.CashIn)).Append(", chiqim ").Append(Html(r.CashOut)).Append('\n');

        if (r.TopItems.Count > 0)
        {
            sb.Append("\n🏆 <b>Ko'p sotilgan:</b>\n");
            // Items are numbered from 1 in ranked order.
            var i = 1;
            foreach (var (name, pcs, sum) in r.TopItems)
                sb.Append(i++).Append(". ").Append(Esc(name)).Append(" — ").Append(pcs).Append(" ta (").Append(Html(sum)).Append(")\n");
        }
        return sb.ToString().TrimEnd();
    }

    // ---------- Audit bildirishnomalari ----------
    public static string? AlertTelegram(AuditRecord a, string restaurant)
    {
        // Returns null for unlisted actions; callers take null to mean nothing should be sent.
        if (!AlertActions.TryGetValue(a.Action, out var title)) return null;
        return $"⚠\uFE0F <b>{Esc(title)}</b>\n🏪 {Esc(restaurant)}\n👤 {Esc(a.User)}\n🕒 {a.Time.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}\n\n{Esc(a.Detail)}";
    }

    /// <summary>
    /// The difference is negated so a shortage shows as a positive amount. The method itself does
    /// not check the sign, so it is meant for a negative difference.
    /// </summary>
    public static string ShortageTelegram(ShiftState sh, string restaurant) =>
        $"🔴 <b>Kassada kamomad: {Html(-sh.Difference)}</b>\n🏪 {Esc(restaurant)}\n👤 Kassir: {Esc(sh.Cashier)}\n🧾 Smena #{sh.Number}\n💵 Kutilgan: {Html(sh.ExpectedCash)} • real: {Html(sh.ClosingCash)}";
}

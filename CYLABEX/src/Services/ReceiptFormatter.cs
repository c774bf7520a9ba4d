/*
 * Builds each printable document (customer receipt, refund receipt, unpaid bill, courier slip and
 * kitchen ticket) as a rich-markup string through ReceiptMarkup.Builder. Every public method
 * creates a fresh Builder, appends sections in a fixed order, and returns its ToString() output.
 * The shared helpers Header, Items, ItemDetail and OrderHeader supply the common blocks, and
 * AppSettings flags decide which optional lines appear. No state is kept between calls, and the
 * clock is read at format time, except that CourierSlip uses the time passed in to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYLABEX.Models;

namespace CYLABEX.Services;
public static class ReceiptFormatter
{
    /// <summary>
    /// N0 rounds to whole units and takes the group separator from the current culture, so 12500.4
    /// becomes "12,500 so'm" under a comma-grouping culture.
    /// </summary>
    private static string Money(decimal v)
    {
        return $"{v:N0} so'm";
    }
    /// <summary>
    /// Shared top block for the refund receipt and the unpaid bill. CustomerReceipt writes its own
    /// header because it adds tax lines and closes with a thin divider instead of a thick one.
    /// </summary>
    private static void Header(ReceiptMarkup.Builder b, CYLABEX.Models.AppSettings s, string headerText)
    {
        if (s.ReceiptShowRestaurantName) b.Title(s.RestaurantName);
        if (!string.IsNullOrWhiteSpace(headerText)) b.Center(headerText);
        if (!string.IsNullOrWhiteSpace(s.ReceiptAddress)) b.Small(s.ReceiptAddress);
        if (!string.IsNullOrWhiteSpace(s.ReceiptPhone)) b.Small("Tel: " + s.ReceiptPhone);
        b.ThickDivider();
    }
    private static string Num(decimal v) { return $"{v:N0}"; }
    /// <summary>
    /// Weighed lines read as price per kg times weight. Counted lines with Qty above 1 read like
    /// "15,000 x 3". A single counted item gives an empty string, so Builder.Item writes no detail
    /// field for it.
    /// </summary>
    public static string ItemDetail(CYLABEX.Models.OrderLine l) => l.ByWeight ? Num(l.Price) + "/kg x " + WeightInput.FormatKg(l.Qty) : (l.Qty > 1 ? $"{Num(l.Price)} x {l.Qty}" : "");
    /// <summary>
    /// mxikOf maps a menu item id to its code. When the callback is null, or it returns a blank
    /// code, the detail stays as ItemDetail built it.
    /// </summary>
    private static void Items(ReceiptMarkup.Builder b, IReadOnlyList<CYLABEX.Models.OrderLine> lines, Func<int, string> mxikOf = null)
    {
        b.ItemHeader("Ism", "Soni", "Narx");
        foreach (var l in lines)
        {
            var mxik = mxikOf != null ? mxikOf(l.MenuItemId) : null;
            var detail = ItemDetail(l);
            // A code alone becomes the whole detail. Otherwise it is appended after two spaces,
            // e.g. "15,000 x 3  MXIK 123".
            if (!string.IsNullOrWhiteSpace(mxik)) detail = string.IsNullOrEmpty(detail) ? "MXIK " + mxik : detail + "  MXIK " + mxik;
            b.Item(l.Name,
                l.ByWeight ? WeightInput.FormatKg(l.Qty) : l.Qty.ToString(),
                Num(l.Sum), detail);
        }
    }
    /// <summary>
    /// Returns (order number, display label). A reference like "Stol 4 #12" gives ("12", "Stol 4").
    /// Otherwise the number is the last dash segment of receiptNo, e.g. "A-007" gives "7" because
    /// parsing drops leading zeros. If that segment is not numeric, the whole receiptNo is used.
    /// </summary>
    public static (string, string) OrderHeader(string reference, string receiptNo)
    {
        var text = (reference ?? "").Trim();
        int number = 0;
        // LastIndexOf returns -1 when there is no '#', and a '#' in first position is rejected by
        // "> 0". Both cases, and a non-numeric tail, fall through to the receiptNo path.
        if (text.LastIndexOf('#') is int i and > 0 && int.TryParse(text[(i + 1)..].Trim(), out number))
        {
            return (number.ToString(), text[..i].Trim());
        }
        var lastSegment = (receiptNo ?? "").Split('-').LastOrDefault() ?? "";
        // A table reference such as "Stol 4" is shown as "Zal — Stol 4". Any other reference is
        // shown unchanged.
        var display = text.StartsWith("Stol", StringComparison.OrdinalIgnoreCase) ? "Zal — " + text : text;
        return (int.TryParse(lastSegment, out number) ? number.ToString() : receiptNo ?? "", display);
    }
    /// <summary>
    /// A blank header or footer override falls back to the matching settings text.
    /// </summary>
    public static string CustomerReceipt(CYLABEX.Models.AppSettings settings, string receiptNo, string reference, string cashier, string waiter, string paymentType,
        IReadOnlyList<CYLABEX.Models.OrderLine> lines, decimal subtotal, decimal servicePercent, decimal serviceAmount, decimal total, string headerOverride = null,
        string footerOverride = null, decimal discount = 0, decimal deliveryFee = 0, string customerPhone = null, string customerAddress = null, string customerName = null,
        string note = null, Func<int, string> mxikOf = null)
    {
        var header = string.IsNullOrWhiteSpace(headerOverride) ? settings.ReceiptHeaderText : headerOverride;
        var footer = string.IsNullOrWhiteSpace(footerOverride) ? settings.ReceiptFooterText : footerOverride;
        var b = new ReceiptMarkup.Builder();
        if (settings.ReceiptShowRestaurantName) b.Title(settings.RestaurantName);
        if (!string.IsNullOrWhiteSpace(settings.ReceiptAddress)) b.Small(settings.ReceiptAddress);
        if (!string.IsNullOrWhiteSpace(settings.ReceiptPhone)) b.Small("Tel: " + settings.ReceiptPhone);
        if (settings.TaxEnabled)
        {
            if (!string.IsNullOrWhiteSpace(settings.TaxCompanyName)) b.Small(settings.TaxCompanyName);
            if (!string.IsNullOrWhiteSpace(settings.TaxPayerTin)) b.Small("STIR: " + settings.TaxPayerTin);
            if (!string.IsNullOrWhiteSpace(settings.TaxFiscalModule)) b.Small("FM: " + settings.TaxFiscalModule);
        }
        b.Divider();
        var (num, disp) = OrderHeader(reference, receiptNo);
        b.CenterBold("Buyurtma №"); b.Number(num); if (!string.IsNullOrWhiteSpace(disp)) b.CenterBold(disp);
        b.Divider();
        // The waiter line is dropped when the display label already contains the waiter's name, so
        // the name is not printed twice. disp is never null here because OrderHeader trims a
        // non-null string.
        var showWaiter = settings.ReceiptShowWaiter && !string.IsNullOrWhiteSpace(waiter) && !disp.Contains(waiter, StringComparison.OrdinalIgnoreCase);
        if (showWaiter) b.Center("Ofitsiant: " + waiter);
        if (!string.IsNullOrWhiteSpace(cashier)) b.Center("Kassir: " + cashier);
        if (showWaiter || !string.IsNullOrWhiteSpace(cashier)) b.Divider();
        if (!string.IsNullOrWhiteSpace(header)) { b.Center(header); b.Divider(); }
        // MXIK codes are printed only when tax mode is on. The divider after the items is skipped
        // when there are no lines.
        if (lines.Count > 0) { Items(b, lines, settings.TaxEnabled ? mxikOf : null); b.Divider(); }
        // The subtotal row appears only if something sits between it and the total (shown service,
        // discount or delivery). Otherwise "Jami" stands alone.
        var showSub = (settings.ReceiptShowService && serviceAmount > 0) || discount > 0 || deliveryFee > 0;
        if (lines.Count > 0 && showSub) b.Row("Taomlar jami", Money(subtotal));
        if (settings.ReceiptShowService && serviceAmount > 0) b.Row($"Xizmat haqi ({servicePercent:0.##}%)", Money(serviceAmount));
        if (discount > 0) b.Row("Chegirma", "−" + Money(discount));
        if (deliveryFee > 0) b.Row("Yetkazish", Money(deliveryFee));
        b.Total("Jami", Money(total));
        if (settings.TaxEnabled)
        {
            // The VAT shown is the part already included in the total, computed by TaxCalculator
            // from the configured rate. A tax-enabled shop that does not pay VAT gets a note line
            // instead.
            if (settings.TaxVatPayer && settings.TaxVatRate > 0) b.Row($"shu jumladan QQS {settings.TaxVatRate:0.##}%", Money(TaxCalculator.VatIncluded(total, settings.TaxVatRate)));
            else b.Small("QQS to'lovchisi emas");
        }
        if (settings.ReceiptShowPaymentType) b.Row("To'lov", paymentType);
        b.Divider();
        // The divider after the customer block is written only when at least one customer field
        // was printed.
        var hasDlv = !string.IsNullOrWhiteSpace(customerName) || !string.IsNullOrWhiteSpace(customerPhone) || !string.IsNullOrWhiteSpace(customerAddress);
        if (!string.IsNullOrWhiteSpace(customerName)) b.Text("Ism: " + customerName);
        if (!string.IsNullOrWhiteSpace(customerPhone)) b.Text("Telefon: " + customerPhone);
        if (!string.IsNullOrWhiteSpace(customerAddress)) b.Text("Manzil: " + customerAddress);
        if (hasDlv) b.Divider();
        if (!string.IsNullOrWhiteSpace(note)) { b.Text("Izoh: " + note); b.Divider(); }
        if (!string.IsNullOrWhiteSpace(footer)) b.Center(footer);
        if (settings.ReceiptShowReceiptNo) b.Small("Chek № " + receiptNo);
        if (settings.ReceiptShowDateTime) b.Small(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        return b.ToString();
    }
    /// <summary>
    /// Unlike CustomerReceipt, the receipt number and time are printed regardless of the settings
    /// flags.
    /// </summary>
    public static string RefundReceipt(CYLABEX.Models.AppSettings settings, string receiptNo, string originalReceiptNo, string cashier,
        CYLABEX.Models.OrderLine line, decimal amount, string reason)
    {
        var b = new ReceiptMarkup.Builder();
        Header(b, settings, null);
        b.Big("QAYTARISH");
        b.Row("Asl chek", originalReceiptNo);
        if (!string.IsNullOrWhiteSpace(cashier)) b.Row("Kassir", cashier);
        b.Divider();
        Items(b, new[] { line });
        b.Divider();
        b.Total("QAYTARILDI", Money(amount));
        // All three tax conditions must hold. There is no "not a VAT payer" line here.
        if (settings.TaxEnabled && settings.TaxVatPayer && settings.TaxVatRate > 0) b.Row($"shu jumladan QQS {settings.TaxVatRate:0.##}%", Money(TaxCalculator.VatIncluded(amount, settings.TaxVatRate)));
        if (!string.IsNullOrWhiteSpace(reason)) b.Text("Sabab: " + reason);
        b.Divider();
        b.Small("Chek № " + receiptNo);
        b.Small(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        return b.ToString();
    }
    /// <summary>
    /// An unpaid bill for the table: no MXIK codes, the subtotal is always shown, and it ends with
    /// the footer text from settings.
    /// </summary>
    public static string ProvisionalBill(CYLABEX.Models.AppSettings settings, string reference, string waiter,
        IReadOnlyList<CYLABEX.Models.OrderLine> lines, decimal subtotal, decimal servicePercent, decimal serviceAmount, decimal total, decimal discount = 0, decimal deliveryFee = 0)
    {
        var b = new ReceiptMarkup.Builder();
        Header(b, settings, null);
        b.Big("HISOB");
        b.Small("Bu to'lov cheki emas");
        b.Divider();
        if (settings.ReceiptShowReference) b.Row("Buyurtma", reference);
        if (settings.ReceiptShowWaiter && !string.IsNullOrWhiteSpace(waiter)) b.Row("Ofitsiant", waiter);
        if (settings.ReceiptShowDateTime) b.Row("Vaqt", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        b.Divider();
        Items(b, lines);
        b.Divider();
        b.Row("Taomlar jami", Money(subtotal));
        if (settings.ReceiptShowService && serviceAmount > 0) b.Row($"Xizmat haqi ({servicePercent:0.##}%)", Money(serviceAmount));
        if (discount > 0) b.Row("Chegirma", "−" + Money(discount));
        if (deliveryFee > 0) b.Row("Yetkazish", Money(deliveryFee));
        b.Total("TO'LOVGA", Money(total));
        b.ThickDivider();
        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooterText)) b.Center(settings.ReceiptFooterText);
        return b.ToString();
    }
    public static string CourierSlip(CYLABEX.Models.AppSettings settings, CYLABEX.Models.DeliveryOrder d, DateTime now)
    {
        var b = new ReceiptMarkup.Builder();
        b.Title($"DASTAVKA #{d.Id}");
        b.Small(settings.RestaurantName);
        b.ThickDivider();
        if (!string.IsNullOrWhiteSpace(d.Phone)) b.Big(d.Phone);
        var who = d.Customer.StartsWith(d.Type + " #", StringComparison.OrdinalIgnoreCase) ? "" : d.Customer; // an auto-generated customer name is noise on courier slips
        if (!string.IsNullOrWhiteSpace(who)) b.Center(who);
        if (!string.IsNullOrWhiteSpace(d.Address)) b.Bold("Manzil: " + d.Address);
        if (!string.IsNullOrWhiteSpace(d.Note)) b.Bold("Izoh: " + d.Note);
        // The accepted time includes the date, while the printed time shows hours and minutes
        // only.
        b.Row("Qabul qilindi", (d.CreatedAt ?? now).ToString("dd.MM HH:mm"));
        b.Row("Chop etildi", now.ToString("HH:mm"));
        b.Divider();
        Items(b, d.Lines);
        b.Divider();
        if (d.DiscountAmount > 0) b.Row("Chegirma", "−" + Money(d.DiscountAmount));
        if (d.DeliveryFee > 0) b.Row("Yetkazish", Money(d.DeliveryFee));
        // A status of "To'landi" (matched case-insensitively) prints zero to collect. Any other
        // status prints OrderMath.Payable for the order.
        if (string.Equals(d.Status, "To'landi", StringComparison.OrdinalIgnoreCase)) b.Total("TO'LANGAN", "0 so'm");
        else b.Total("OLINADI", Money(OrderMath.Payable(d)));
        b.ThickDivider();
        return b.ToString();
    }
    /// <summary>
    /// With cancelled set, the title changes and every line is suffixed "— BEKOR". No sums or
    /// totals are printed.
    /// </summary>
    public static string KitchenTicket(string restaurant, string source, string waiter,
        IReadOnlyList<CYLABEX.Models.OrderLine> newLines, bool cancelled = false, string reason = "")
    {
        var b = new ReceiptMarkup.Builder();
        b.Title(cancelled ? "*** BEKOR QILISH ***" : "OSHXONA");
        b.Small(restaurant);
        b.ThickDivider();
        b.Big(source);
        if (!string.IsNullOrWhiteSpace(waiter)) b.Row("Ofitsiant", waiter);
        b.Row("Vaqt", DateTime.Now.ToString("HH:mm"));
        if (!string.IsNullOrWhiteSpace(reason)) b.Bold("Sabab: " + reason);
        b.Divider();
        foreach (var line in newLines)
        {
            // Weighed lines show only the weight. Counted lines always show price x qty, even for
            // a quantity of 1, unlike ItemDetail.
            b.Bold((line.ByWeight ? line.Name + "  " + WeightInput.FormatKg(line.Qty) : $"{line.Name}  {Num(line.Price)} x {line.Qty}") + (cancelled ? "  — BEKOR" : ""));
            if (!string.IsNullOrWhiteSpace(line.Note)) b.Text("   >> " + line.Note);
        }
        b.ThickDivider();
        return b.ToString();
    }
}

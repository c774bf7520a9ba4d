/*
 * Builds the report tab of the main window from the payments for the current report period, and
 * handles the actions on a selected payment. RefreshReports reads CurrentReportPayments and
 * CurrentReportRange, fills the totals, the grouped lists and a one-line breakdown, rebinds the
 * payment list and passes the same rows to RenderReportChart. CancelPayment_Click and
 * FiscalSign_Click change the selected PaymentRecord inside store.Data, write an audit entry, save
 * and then call RefreshReports so the tab shows the change. ExportReport_Click writes the same
 * rows to a CSV file under the user's Documents folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CYLABEX.Dialogs;
using CYLABEX.Models;
using CYLABEX.Services;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every figure from scratch on each call, so it is safe to call after any change to
    /// store.Data.
    /// </summary>
    private void RefreshReports()
    {
        var rows = CurrentReportPayments();
        int mode = ReportTypeInput?.SelectedIndex ?? 0;
        decimal revenue = rows.Sum(x => x.Amount);
        decimal cash = rows.Sum(ShiftReports.CashPart), card = rows.Sum(ShiftReports.CardPart);
        decimal service = rows.Sum(x => x.ServiceAmount);
        // An order is a distinct Reference, or the ReceiptNo when Reference is blank, so several
        // receipts paying one order count once: refs T5, T5 and a blank ref on receipt 103 give 2
        // orders.
        int orders = rows.Select(x => string.IsNullOrWhiteSpace(x.Reference) ? x.ReceiptNo : x.Reference).Distinct().Count();
        var range = CurrentReportRange();
        // Cancelled payments are counted from all store payments in the range, not from rows, so
        // this count does not depend on what CurrentReportPayments filters.
        int cancelled = store.PaymentsBetween(range.From, range.To).Count(x => x.Cancelled);
        // The monthly title uses the current month, not the range; mode 0 uses reportDailyDate.
        ReportTitle.Text = mode switch { 1 => "HAFTALIK HISOBOT", 2 => $"OYLIK HISOBOT ({DateTime.Now:MM.yyyy})", 3 => "SANA ORALIG'I HISOBOTI", _ => $"KUNLIK HISOBOT — {reportDailyDate:dd.MM.yyyy}" };
        ReportPeriodInfo.Text = mode == 0 ? $"{reportDailyDate.ToString("dddd, dd.MM.yyyy", LocalizationService.DisplayCulture())} • {rows.Count} ta chek • {orders} ta buyurtma" : $"{rows.Count} ta chek • {orders} ta buyurtma • Xizmat: {Money(service)}";
        ReportRevenue.Text = Money(revenue);
        // Net sales are clamped at zero; revenue 100000 with service 10000 shows 90000.
        ReportNetSales.Text = Money(Math.Max(0, revenue - service));
        ReportCash.Text = Money(cash); ReportCard.Text = Money(card); ReportService.Text = Money(service);
        // The average per receipt falls back to 0 when there are no rows, which avoids dividing by
        // zero; 3 receipts totalling 150000 give 50000.
        ReportSalesCount.Text = rows.Count.ToString(); ReportOrderCount.Text = orders.ToString(); ReportAverage.Text = Money(rows.Count == 0 ? 0 : revenue / rows.Count); ReportCancelled.Text = cancelled + " ta";
        // Blank SourceType and "Table" are merged under one "Stol" group; groups are ordered by
        // summed amount, largest first.
        var bySource = rows.GroupBy(x => string.IsNullOrWhiteSpace(x.SourceType) || x.SourceType == "Table" ? "Stol" : x.SourceType).OrderByDescending(g => g.Sum(x => x.Amount)).Select(g => $"• {g.Key}: {g.Count()} chek / {Money(g.Sum(x => x.Amount))}");
        // Refund receipts (RefundOf set) are skipped and null Lines count as empty. Qty sums
        // Pieces, Grams sums Qty of weighed lines only, and the 8 largest sums are kept; an item
        // with any weighed grams is shown in kg, otherwise as a piece count.
        var topItems = rows.Where(x => string.IsNullOrEmpty(x.RefundOf)).SelectMany(x => x.Lines ?? new List<OrderLine>())
            .GroupBy(x => x.Name).Select(g => new { Name = g.Key, Qty = g.Sum(x => x.Pieces), Grams = g.Where(x => x.ByWeight).Sum(x => x.Qty), Sum = g.Sum(x => x.Sum) })
            .OrderByDescending(x => x.Sum).Take(8).Select(x => x.Grams > 0 ? $"• {x.Name}: {WeightInput.FormatKg(x.Grams)} — {Money(x.Sum)}" : $"• {x.Name}: {x.Qty} ta — {Money(x.Sum)}");
        // When the commission percent is above zero, each waiter's base excludes service and
        // delivery fees: two receipts of 60000 with 6000 service each give a base of 108000.
        decimal commission = store.Data.Settings.WaiterCommissionPercent;
        var waiters = rows.Where(x => !string.IsNullOrWhiteSpace(x.Waiter)).GroupBy(x => x.Waiter)
            .OrderByDescending(g => g.Sum(x => x.Amount))
            .Select(g => $"• {g.Key}: {g.Count()} chek — {Money(g.Sum(x => x.Amount))}" + (commission > 0 ? $" • foiz: {Money(Loyalty.PercentOf(g.Sum(x => x.Amount - x.ServiceAmount - x.DeliveryFee), commission))}" : ""));
        // Payments with no cashier are grouped under "Noma'lum" rather than dropped, unlike
        // waiters.
        var cashiers = rows.GroupBy(x => string.IsNullOrWhiteSpace(x.Cashier) ? "Noma'lum" : x.Cashier)
            .OrderByDescending(g => g.Sum(x => x.Amount))
            .Select(g => $"• {g.Key}: {g.Count()} chek — {Money(g.Sum(x => x.Amount))}");
        // DefaultIfEmpty puts a single placeholder line in each list when there are no groups.
        string sources = string.Join("\n", bySource.DefaultIfEmpty("• Ma'lumot yo'q"));
        string topText = string.Join("\n", topItems.DefaultIfEmpty("• Taom ma'lumoti yo'q"));
        string waitersText = string.Join("\n", waiters.DefaultIfEmpty("• Ma'lumot yo'q"));
        string cashiersText = string.Join("\n", cashiers.DefaultIfEmpty("• Ma'lumot yo'q"));
        ReportSourcesText.Text = sources;
        ReportTopItemsText.Text = topText;
        ReportWaitersText.Text = waitersText;
        ReportCashiersText.Text = cashiersText;
        var byType = rows.GroupBy(x => string.IsNullOrWhiteSpace(x.Type) ? "Noma'lum" : x.Type).OrderByDescending(g => g.Sum(x => x.Amount)).Select(g => g.Key + ": " + Money(g.Sum(x => x.Amount)));
        decimal vatTotal = rows.Sum(x => x.VatAmount);
        // The VAT part is appended only when the VAT total is positive.
        ReportBreakdown.Text = "To'lovlar: " + string.Join("  •  ", byType.DefaultIfEmpty("Ma'lumot yo'q")) + "   |   Xizmat: " + Money(service) + "   |   Bekor: " + cancelled + (vatTotal > 0 ? "   |   QQS: " + Money(vatTotal) : "");
        // The cost of refund receipts is subtracted, and profit is revenue minus service, delivery
        // fees and cost; both are shown only when the net cost is positive.
        decimal costTotal = rows.Sum(x => (string.IsNullOrEmpty(x.RefundOf) ? 1 : -1) * StockCost.LinesCost(store.Data, x.Lines));
        if (costTotal > 0) ReportBreakdown.Text += "   |   Tannarx: " + Money(costTotal) + "   |   Foyda: " + Money(revenue - service - rows.Sum(x => x.DeliveryFee) - costTotal);
        // Clearing ItemsSource first makes the list rebind even if the same collection instance is
        // assigned again.
        ReportPaymentsList.ItemsSource = null; ReportPaymentsList.ItemsSource = rows;
        RenderReportChart(rows, mode, range.From, range.To);
    }

    /// <summary>
    /// Daily mode (0) groups amounts by hour; every other mode groups them by day across from..to.
    /// The peak label gets a ":00" suffix only for hours.
    /// </summary>
    private void RenderReportChart(IReadOnlyCollection<PaymentRecord> rows, int mode, DateTime from, DateTime to)
    {
        var stamped = rows.Select(x => (x.Time, x.Amount));
        bool hourly = mode == 0;
        var bars = hourly ? ReportChart.ByHour(stamped) : ReportChart.ByDay(stamped, from, to);
        ReportChartTitle.Text = LocalizationService.T(hourly ? "Soatlar bo'yicha savdo" : "Kunlar bo'yicha savdo");
        var peak = ReportChart.Peak(bars);
        ReportChartPeak.Text = peak == null ? "" : LocalizationService.T("Eng faol") + $": {peak.Label}{(hourly ? ":00" : "")} · " + Money(peak.Amount);
        ReportChartHost.Content = Views.BarChart.Render(bars, Money, 64);
    }

    /// <summary>
    /// Admin only. A receipt that is a refund, or that has an uncancelled refund pointing at it,
    /// cannot be cancelled; a non-blank reason is required before anything changes.
    /// </summary>
    private void CancelPayment_Click(object s, RoutedEventArgs e)
    {
        if (!RequireAdmin()) return;
        if (ReportPaymentsList.SelectedItem is not PaymentRecord pay)
        {
            Msg.Show("Bekor qilinadigan to'lovni tanlang.");
            return;
        }
        if (!string.IsNullOrEmpty(pay.RefundOf) || store.Data.Payments.Any(x => !x.Cancelled && x.RefundOf == pay.ReceiptNo))
        {
            Msg.Show("Qaytarish bo'lgan chekni bekor qilib bo'lmaydi.");
            return;
        }
        var reason = new PromptDialog("To'lovni bekor qilish", "Sabab:") { Owner = this };
        if (reason.ShowDialog() != true || string.IsNullOrWhiteSpace(reason.Value)) return;
        // The payment is only flagged, not removed, so it stays in the data with who cancelled it,
        // when and why.
        pay.Cancelled = true; pay.CancelReason = reason.Value ?? ""; pay.CancelledAt = DateTime.Now; pay.CancelledBy = store.CurrentUser?.Name ?? "";
        if (pay.SourceType == "Table" && pay.TableNo.HasValue)
        {
            var order = store.Data.Tables.FirstOrDefault(x => x.TableNo == pay.TableNo.Value && x.IsOpen);
            // The paid amount is clamped at zero, so cancelling 70000 on an open table with 50000
            // paid leaves 0. With no open order, the table is reopened with cloned lines.
            if (order != null) order.PaidAmount = Math.Max(0, order.PaidAmount - pay.Amount);
            else store.Data.Tables.Add(new TableOrder { TableNo = pay.TableNo.Value, Waiter = pay.Waiter, OpenedAt = DateTime.Now, Lines = CloneLines(pay.Lines), PaidAmount = 0, IsOpen = true });
        }
        else if ((pay.SourceType == "Saboy" || pay.SourceType == "Dastavka") && pay.DeliveryId.HasValue)
        {
            var d = store.Data.Deliveries.FirstOrDefault(x => x.Id == pay.DeliveryId.Value);
            // An existing delivery is reset to "Yangi"; a missing one is recreated with the same
            // Id and the payment's customer, fee and discount.
            if (d != null) d.Status = "Yangi";
            else store.Data.Deliveries.Add(new DeliveryOrder { Id = pay.DeliveryId.Value, Type = pay.SourceType, Customer = pay.Customer, Phone = pay.Phone, Address = pay.Address, Lines = CloneLines(pay.Lines), Status = "Yangi", DeliveryFee = pay.DeliveryFee, DiscountAmount = pay.DiscountAmount, CreatedAt = pay.Time });
        }
        // Saving comes before the table, cashier and report views are redrawn from store.Data.
        Audit("PAYMENT_CANCEL", "PAYMENT", pay.ReceiptNo + "; " + reason.Value); store.Save(); RefreshReports(); RenderTables(); RefreshCashier();
    }

    /// <summary>
    /// Any failure while building the path or writing the file is caught and shown in a message
    /// box.
    /// </summary>
    private void ExportReport_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var rows = CurrentReportPayments();
            int mode = ReportTypeInput?.SelectedIndex ?? 0;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYLABEX", "Hisobotlar");
            Directory.CreateDirectory(dir);
            var range = CurrentReportRange();
            // The range end is exclusive, so one day is subtracted to put the last included day in
            // the file name.
            string title = mode switch { 1 => $"Haftalik_{range.From:yyyyMMdd}_{range.To.AddDays(-1):yyyyMMdd}", 2 => $"Oylik_{DateTime.Now:yyyy_MM}", 3 => $"Hisobot_{range.From:yyyyMMdd}_{range.To.AddDays(-1):yyyyMMdd}", _ => $"Kunlik_{reportDailyDate:yyyy_MM_dd}" };
            // Amounts are written with "0.##" and the invariant culture, so a decimal comma never
            // splits a field, and an existing file with the same name is overwritten.
            var file = Path.Combine(dir, title + ".csv"); var lines = new List<string> { "Vaqt,Chek,Manba,Tolov,Kassir,Summa,QQS,Fiskal belgi" }; lines.AddRange(rows.Select(x => $"{Csv(x.Time.ToString("dd.MM.yyyy HH:mm"))},{Csv(x.ReceiptNo)},{Csv(x.Reference)},{Csv(x.Type)},{Csv(x.Cashier)},{x.Amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},{x.VatAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},{Csv(x.FiscalSign)}")); File.WriteAllLines(file, lines, System.Text.Encoding.UTF8); Msg.Show("Hisobot saqlandi:\n" + file, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Msg.Show("Hisobotni eksport qilib bo'lmadi:\n" + ex.Message, "CYLABEX", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void RefreshReports_Click(object s, RoutedEventArgs e) => RefreshReports();

    private void FiscalSign_Click(object s, RoutedEventArgs e)
    {
        if (ReportPaymentsList.SelectedItem is not PaymentRecord r) { Msg.Show("Avval to'lovni tanlang."); return; }
        var signPrompt = new PromptDialog("Fiskal belgi", r.ReceiptNo + " — " + Money(r.Amount) + ". Fiskal belgini kiriting:", r.FiscalSign) { Owner = this };
        if (signPrompt.ShowDialog() != true) return;
        // The prompt starts with the current sign. An empty entry clears it, and the limit of 64
        // applies after trimming.
        string sign = signPrompt.Value.Trim(); if (sign.Length > 64) { Msg.Show("Fiskal belgi juda uzun (64 belgigacha)."); return; }
        // The audit entry is written before saving, and the tab is refreshed only when Save
        // reports success.
        r.FiscalSign = sign; Audit("FISCAL_SIGN", "PAYMENT", r.ReceiptNo + ": " + sign); if (store.Save()) RefreshReports();
    }
}

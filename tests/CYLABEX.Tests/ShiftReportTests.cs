/*
 * Builds one open shift with a fixed mix of payments and checks the figures ShiftReports derives
 * from it, then the same shift once closed, then the hourly and daily buckets of ReportChart.
 * Payments count by their time within the shift, and cash movements count by ShiftNumber.
 * Cancelled payments are counted apart from sales.
 */
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class ShiftReportTests
{
    private static readonly DateTime Opened = new(2026, 1, 10, 8, 0, 0);

    /// <summary>
    /// R0 is an hour before OpenedAt and the 999 movement belongs to shift 4, so neither may appear
    /// in any figure.
    /// </summary>
    private static (AppData Data, ShiftState Shift) OpenShift()
    {
        var sh = new ShiftState { IsOpen = true, Number = 5, OpenedAt = Opened, Cashier = "Vali", OpeningCash = 100000 };
        var data = new AppData { Shift = sh };
        PaymentRecord Pay(string no, string type, decimal amount, int minutes) =>
            new() { ReceiptNo = no, Type = type, Amount = amount, Time = Opened.AddMinutes(minutes) };
        data.Payments.AddRange(new[]
        {
            Pay("R0", "Naqd", 50000, -60), // before the shift
            Pay("R1", "Naqd", 120000, 10),
            Pay("R2", "Karta", 80000, 20),
            Pay("R3", "Aralash", 60000, 30),
            Pay("R4", "Nasiya", 30000, 40),
            Pay("R5", "Naqd", 40000, 50),
        });
        data.Payments[1].Reference = data.Payments[2].Reference = "Stol 1"; // one order paid in two parts
        data.Payments[1].ServiceAmount = 10000;
        data.Payments[3].CashAmount = 20000; // split: 20 000 cash, 40 000 card
        data.Payments[3].CardAmount = 40000;
        data.Payments[5].Cancelled = true;
        data.Payments[5].CancelledAt = Opened.AddMinutes(55);
        data.CashMovements.AddRange(new[]
        {
            new CashMovement { Type = "KIRIM", Amount = 10000, ShiftNumber = 5 },
            new CashMovement { Type = "CHIQIM", Amount = 25000, ShiftNumber = 5 },
            new CashMovement { Type = "KIRIM", Amount = 999, ShiftNumber = 4 },
        });
        return (data, sh);
    }

    [Fact]
    public void ShiftFiguresAndExpectedCash()
    {
        var (data, sh) = OpenShift();
        // Opening 100 000 + cash sales 120 000 + cash part 20 000 + in 10 000 − out 25 000.
        Assert.Equal(225000, ShiftReports.ExpectedCash(data, sh));

        // Total is 120 000 + 80 000 + 60 000 + 30 000 = 290 000, with R0 outside the shift and R5
        // cancelled. That is 4 receipts but 3 orders, because R1 and R2 share the reference Stol
        // 1. The average check is 290 000 / 4 = 72 500.
        var r = ShiftReports.Compute(data, sh, Opened.AddHours(2));
        Assert.Equal(290000, r.Total);
        Assert.Equal(4, r.Receipts);
        Assert.Equal(3, r.Orders);
        Assert.Equal(10000, r.Service);
        Assert.Equal(72500, r.AverageCheck);
        Assert.Equal(new[] { ("Naqd", 120000m), ("Karta", 80000m), ("Aralash", 60000m), ("Nasiya", 30000m) }, r.ByType);
        Assert.Equal((10000m, 25000m), (r.CashIn, r.CashOut));
        Assert.Equal((1, 40000m), (r.CancelledCount, r.CancelledSum));
        Assert.Equal(225000, r.ExpectedCash);
        Assert.Contains("Kutilgan naqd: 225000", ShiftReports.PrintText(r, "X-HISOBOT", v => v.ToString("0")));
    }

    [Fact]
    public void ClosedShiftKeepsItsEndAndStoredExpectedCash()
    {
        var (data, sh) = OpenShift();
        // After closing, R6 (paid after ClosedAt but before the report time) is left out, so Total
        // stays 290 000. The printed difference is 200 000 − 225 000 = −25 000.
        sh.IsOpen = false;
        sh.ClosedAt = Opened.AddHours(2);
        sh.ExpectedCash = 225000;
        sh.ClosingCash = 200000;
        sh.Difference = -25000;
        data.Payments.Add(new PaymentRecord { ReceiptNo = "R6", Type = "Naqd", Amount = 7000, Time = Opened.AddHours(3) });

        var r = ShiftReports.Compute(data, sh, Opened.AddHours(4));
        Assert.Equal(290000, r.Total);
        Assert.Equal(225000, r.ExpectedCash);
        Assert.Contains("Farq: -25000", ShiftReports.PrintText(r, "Z-HISOBOT", v => v.ToString("0")));
        // The test expects a red circle in the message for this shortage.
        Assert.Contains("🔴", ShiftReports.ShiftTelegram(r, "Z-hisobot", "Bahor"));
    }

    [Fact]
    public void ReportChart_HoursGrowToTakeInEarlySales_DaysCoverTheRange()
    {
        var day = new DateTime(2026, 1, 10);
        // Sales at 06:10 and 13:00 on one day and at 13:00 the next. The hourly buckets run from
        // 06 to 23, and bucket 13 sums both days to 80 000. The daily buckets over three days give
        // 70 000, 30 000 and 0.
        var sales = new[] { (day.AddHours(6).AddMinutes(10), 20000m), (day.AddHours(13), 50000m), (day.AddDays(1).AddHours(13), 30000m) };
        var hours = ReportChart.ByHour(sales);
        Assert.Equal(("06", "23"), (hours[0].Label, hours[^1].Label));
        Assert.Equal(new ChartBar("13", 80000), ReportChart.Peak(hours));
        Assert.Equal([70000m, 30000m, 0m], ReportChart.ByDay(sales, day, day.AddDays(3)).Select(b => b.Amount));
        // The peak of an empty series is null.
        Assert.Null(ReportChart.Peak(ReportChart.ByHour([])));
    }
}

using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class OrderTests
{
    private static OrderLine Line(int id, string name, decimal price, int qty, string note = "", int applied = 0)
        => new() { MenuItemId = id, Name = name, Price = price, Qty = qty, Note = note, StockAppliedQty = applied };

    [Fact]
    public void MergedTableAddsLikeLinesAndKeepsTheRest()
    {
        var opened = new DateTime(2026, 1, 10, 12, 0, 0);
        var target = new TableOrder { TableNo = 1, Waiter = "Ali", OpenedAt = opened, Lines = { Line(1, "Osh", 30000, 2, applied: 2), Line(2, "Choy", 5000, 1) } };
        var source = new TableOrder
        {
            TableNo = 2, Waiter = "Vali", IsOpen = true, PaidAmount = 10000, DiscountAmount = 5000, DiscountReason = "VIP",
            LoyaltyPhone = "+998901234567",
            Lines = { Line(1, "Osh", 30000, 1, applied: 1), Line(1, "Osh", 28000, 1), Line(2, "Choy", 5000, 1, "limon") },
        };

        var merged = TableMerge.Merge(target, source);

        Assert.Equal((1, "Ali", opened, true), (merged.TableNo, merged.Waiter, merged.OpenedAt, merged.IsOpen));
        // Target lines come first. Like lines with the same item, price and note are added
        // together: Osh 2 + 1 = 3, with applied stock 2 + 1 = 3. The cheaper Osh and the Choy with
        // a note stay separate lines.
        Assert.Equal(new[] { (30000m, 3, 3, ""), (5000m, 1, 0, ""), (28000m, 1, 0, ""), (5000m, 1, 0, "limon") },
            merged.Lines.Select(l => (l.Price, l.Qty, l.StockAppliedQty, l.Note)));
        // The target has no payment, discount or loyalty phone, so the source's values carry over.
        Assert.Equal((10000m, 5000m, "VIP", "+998901234567"),
            (merged.PaidAmount, merged.DiscountAmount, merged.DiscountReason, merged.LoyaltyPhone));
        // Merge builds new lines, so the input orders are left unchanged.
        Assert.Equal(2, target.Lines[0].Qty); // the inputs stay as they were
    }

    [Fact]
    public void RefundableIsWhatWasBoughtLessLiveRefunds()
    {
        var original = new PaymentRecord { ReceiptNo = "CHK-1", Lines = { Line(1, "Osh", 30000, 3), new OrderLine { MenuItemId = 5, Price = 80000, Qty = 500, ByWeight = true } } };
        var data = new AppData();
        data.Payments.AddRange(new[]
        {
            original,
            new PaymentRecord { ReceiptNo = "QAY-1", RefundOf = "CHK-1", Lines = { Line(1, "Osh", 30000, 1) } },
            new PaymentRecord { ReceiptNo = "QAY-2", RefundOf = "CHK-1", Cancelled = true, Lines = { Line(1, "Osh", 30000, 2) } },
            new PaymentRecord { ReceiptNo = "QAY-3", RefundOf = "CHK-9", Lines = { Line(1, "Osh", 30000, 2) } },
        });

        // 3 bought minus the live refund of 1 gives 2. The cancelled QAY-2 and QAY-3, which
        // refunds another receipt, do not count.
        Assert.Equal(2, Refunds.Refundable(data, original, 1));
        Assert.Equal(500, Refunds.Refundable(data, original, 5));
        // An item not on the receipt has nothing refundable.
        Assert.Equal(0, Refunds.Refundable(data, original, 7));
        data.Payments.Add(new PaymentRecord { RefundOf = "CHK-1", Lines = { Line(1, "Osh", 30000, 5) } });
        // Refunds above what was bought (3 − 1 − 5) clamp to 0, never going negative.
        Assert.Equal(0, Refunds.Refundable(data, original, 1));
        // A by-weight price covers 1000 units of Qty: 80 000 × 250 / 1000 = 20 000.
        Assert.Equal(20000, Refunds.Amount(original.Lines[1], 250));
    }

    [Fact]
    public void UpcomingReservationsAndTheOneShownOnATable()
    {
        var now = new DateTime(2026, 1, 10, 18, 0, 0);
        Reservation At(int table, int hour, int minute, string status = ReservationBook.Active)
            => new() { TableNo = table, Time = now.Date.AddHours(hour).AddMinutes(minute), Status = status, Name = $"{table}@{hour}:{minute}" };
        var data = new AppData();
        data.Reservations.AddRange(new[]
        {
            At(1, 19, 0), At(2, 17, 20), At(3, 17, 45), At(4, 20, 0, ReservationBook.Cancelled), At(1, 23, 0), At(5, 19, 0, ReservationBook.Arrived),
        });

        // 40 minutes late is dropped, 15 minutes late still held; no early limit.
        Assert.Equal(new[] { "3@17:45", "1@19:0", "1@23:0" }, ReservationBook.Upcoming(data, now).Select(r => r.Name));
        Assert.Equal("1@19:0", ReservationBook.ActiveFor(data, 1, now)!.Name); // 23:00 is more than 3 hours away
        // Table 2's 17:20 booking is 40 minutes late and dropped; table 5's guests have arrived,
        // so it is not active.
        Assert.Null(ReservationBook.ActiveFor(data, 2, now));
        Assert.Null(ReservationBook.ActiveFor(data, 5, now));
    }

    [Theory]
    [InlineData("Yangi", 10, 30, 60, DeliveryUrgency.Normal, "10 daq")]
    [InlineData("Yangi", 30, 30, 60, DeliveryUrgency.Warn, "30 daq")]
    [InlineData("Yangi", 135, 30, 60, DeliveryUrgency.Late, "2 soat 15 daq")]
    [InlineData("Yangi", 30, 45, 30, DeliveryUrgency.Late, "30 daq")] // warn above late is clamped to it
    [InlineData("To'landi", 135, 30, 60, DeliveryUrgency.None, "2 soat 15 daq")]
    [InlineData("Yangi", -1, 30, 60, DeliveryUrgency.None, "—")] // no creation time is never rated
    public void DeliveryUrgencyAndElapsedTextFollowTheAge(string status, int minutesAgo, int warn, int late, DeliveryUrgency urgency, string elapsed)
    {
        var now = new DateTime(2026, 1, 10, 18, 0, 0);
        // A negative minutesAgo stands for an order with no CreatedAt.
        var d = new DeliveryOrder { Status = status, CreatedAt = minutesAgo < 0 ? null : now.AddMinutes(-minutesAgo) };
        var s = new AppSettings { DeliveryWarnMinutes = warn, DeliveryLateMinutes = late };
        Assert.Equal(urgency, DeliveryTiming.Urgency(d, now, s));
        Assert.Equal(elapsed, DeliveryTiming.ElapsedText(d, now));
    }
}

using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;
using Kind = CYLABEX.Services.ReceiptMarkup.Kind;

namespace CYLABEX.Tests;

public class BillAndReceiptTests
{
    /// <summary>
    /// Both sides format with the current culture, so group separators match whatever the culture
    /// is.
    /// </summary>
    private static string Money(decimal v) => $"{v:N0} so'm";

    /// <summary>
    /// ToDictionary throws on a repeated label, so each row and total label must appear once per
    /// receipt.
    /// </summary>
    private static Dictionary<string, string> Rows(string receipt) => ReceiptMarkup.Parse(receipt)
        .Where(l => l.Kind is Kind.Row or Kind.Total).ToDictionary(l => l.Left, l => l.Right);

    [Fact]
    public void ReceiptShowsServiceDiscountAndIncludedVat()
    {
        var s = new AppSettings
        {
            RestaurantName = "Bahor", TaxEnabled = true, TaxVatPayer = true, TaxVatRate = 12, TaxPayerTin = "123456789",
        };
        var lines = new List<OrderLine>
        {
            new() { MenuItemId = 1, Name = "Osh", Price = 30000, Qty = 2 },
            new() { MenuItemId = 5, Name = "Go'sht", Price = 80000, Qty = 250, ByWeight = true },
        };
        var order = new TableOrder { TableNo = 4, Lines = lines, DiscountAmount = 8000 };
        // Lines are 2 × 30 000 plus 250 g at 80 000 per kg (20 000), giving 80 000. Service is 10%
        // = 8 000, which the 8 000 discount cancels.
        var service = OrderMath.Service(order.Subtotal, 10);
        var total = OrderMath.Grand(order, 10);
        Assert.Equal((80000m, 8000m, 80000m), (order.Subtotal, service, total));

        var text = ReceiptFormatter.CustomerReceipt(s, "CHK-20260110-00031", "Stol 4", "Vali", "Ali", "Naqd", lines,
            order.Subtotal, 10, service, total, discount: order.DiscountAmount, mxikOf: _ => "00702001001000000");
        var rows = Rows(text);
        Assert.Equal(Money(80000), rows["Taomlar jami"]);
        Assert.Equal(Money(8000), rows["Xizmat haqi (10%)"]);
        Assert.Equal("−" + Money(8000), rows["Chegirma"]);
        Assert.Equal(Money(80000), rows["Jami"]);
        Assert.Equal(Money(8571), rows["shu jumladan QQS 12%"]); // 80 000 × 12 / 112
        Assert.Equal("Naqd", rows["To'lov"]);
        var parsed = ReceiptMarkup.Parse(text);
        // The receipt's last segment 00031 shows as 31.
        Assert.Contains(parsed, l => l.Kind == Kind.Number && l.Left == "31");
        Assert.Contains(parsed, l => l.Left == "Zal — Stol 4");
        Assert.Contains(parsed, l => l.Left == "STIR: 123456789");
        Assert.Contains(parsed, l => l.Kind == Kind.Item && l.Left == "Go'sht" && l.Mid == "0,25 kg" && l.Sub.EndsWith("MXIK 00702001001000000"));

        // Without service, discount or VAT duty: no subtotal row, no VAT row, a note instead.
        s.TaxVatPayer = false;
        // TaxEnabled is still true; only dropping the VAT payer flag swaps the VAT row for the
        // note.
        var plain = ReceiptFormatter.CustomerReceipt(s, "CHK-20260110-00032", "Saboy #7", "Vali", "", "Karta", lines, 80000, 0, 0, 80000);
        Assert.Equal(new[] { "Jami", "To'lov" }, Rows(plain).Keys);
        Assert.Contains(ReceiptMarkup.Parse(plain), l => l.Left == "QQS to'lovchisi emas");
    }

    /// <summary>
    /// A number after '#' in a name replaces the receipt's. A bare "#17" still takes 5 from the
    /// receipt. Only "Stol" gets the "Zal — " prefix.
    /// </summary>
    [Theory]
    [InlineData("Stol 4 #17", "CHK-1-00031", "17", "Stol 4")]
    [InlineData("Stol 4", "CHK-20260110-00031", "31", "Zal — Stol 4")]
    [InlineData("Saboy", "QAY-X", "QAY-X", "Saboy")]
    [InlineData("#17", "A-5", "5", "#17")]
    public void OrderHeaderNumberAndDisplay(string reference, string receiptNo, string number, string display)
        => Assert.Equal((number, display), ReceiptFormatter.OrderHeader(reference, receiptNo));

    /// <summary>
    /// 112 000 × 12 / 112 = 12 000. 1 × 100 / 200 = 0.5, which gives 1.
    /// </summary>
    [Theory]
    [InlineData(112000, 12, 12000)]
    [InlineData(1, 100, 1)] // half a so'm rounds up
    [InlineData(0, 12, 0)]
    [InlineData(5000, 0, 0)]
    public void VatIsTakenOutOfTheGross(decimal gross, decimal rate, decimal vat)
        => Assert.Equal(vat, TaxCalculator.VatIncluded(gross, rate));

    [Fact]
    public void TaxSettingsCodesAreChecked()
    {
        // Nine digits pass and a letter fails. For MXIK 17 digits pass and 16 fail. For the
        // package code 7 pass and 11 fail.
        Assert.Equal((true, false), (TaxCalculator.IsValidTin("301234567"), TaxCalculator.IsValidTin("30123456A")));
        Assert.Equal((true, false), (TaxCalculator.IsValidMxik("10202001001000000"), TaxCalculator.IsValidMxik("1020200100100000")));
        Assert.Equal((true, false), (TaxCalculator.IsValidPackageCode("1234567"), TaxCalculator.IsValidPackageCode("12345678901")));
    }

    [Fact]
    public void BillIsSplitAfterServiceDiscountAndPartPayment()
    {
        var order = new TableOrder { Lines = { new OrderLine { Price = 50000, Qty = 2 } }, DiscountAmount = 15000, PaidAmount = 30000 };
        // 100 000 + 10 000 service − 15 000 = 95 000. Less 30 000 paid leaves 65 000. 65 000 / 3 =
        // 21 666.67, which gives 21 667.
        Assert.Equal(95000, OrderMath.Grand(order, 10));
        Assert.Equal(65000, OrderMath.Remaining(order, 10));
        Assert.Equal(21667, OrderMath.SplitShare(65000, 3));
        // Zero people returns the whole amount rather than dividing by zero.
        Assert.Equal(65000, OrderMath.SplitShare(65000, 0));
        order.PaidAmount = 100000;
        // Overpaying gives 0, never a negative remainder.
        Assert.Equal(0, OrderMath.Remaining(order, 10));
        // The 60 000 discount stops at the 50 000 of food, so the 10 000 fee is still due.
        var delivery = new DeliveryOrder { Lines = { new OrderLine { Price = 50000, Qty = 1 } }, DiscountAmount = 60000, DeliveryFee = 10000 };
        Assert.Equal(10000, OrderMath.Payable(delivery));
    }

    /// <summary>
    /// The result is capped to 0..basis. 150% gives the whole basis, a negative value or basis
    /// gives 0, and 2 500.5 rounds to 2 501.
    /// </summary>
    [Theory]
    [InlineData(100000, 12.5, true, 12500)]
    [InlineData(100000, 150, true, 100000)]
    [InlineData(30000, 50000, false, 30000)]
    [InlineData(30000, 2500.5, false, 2501)]
    [InlineData(30000, -5, false, 0)]
    [InlineData(-10, 5, false, 0)]
    public void DiscountStaysWithinTheBase(decimal basis, decimal value, bool percent, decimal discount)
        => Assert.Equal(discount, OrderMath.Discount(basis, value, percent));

    [Fact]
    public void ReceiptNumbersKeepRisingPastTheStoredPayments()
    {
        // The next number is the larger of sequence 3 and 7 stored payments, plus one: 8, then 9,
        // and the sequence keeps 9.
        var data = new AppData { ReceiptSequence = 3 };
        for (var i = 0; i < 7; i++) data.Payments.Add(new PaymentRecord());
        var day = new DateTime(2026, 1, 10);
        Assert.Equal("CHK-20260110-00008", OrderMath.NextReceiptNo(data, day));
        Assert.Equal("CHK-20260110-00009", OrderMath.NextReceiptNo(data, day));
        Assert.Equal(9, data.ReceiptSequence);
    }
}

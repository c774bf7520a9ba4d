using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>
/// Rules under the main window's service floor: the tax figures a payment stores beside its
/// receipt (VatOf, MxikOf). A QR call marked handled from the strip: ChangeAuthorizerTests.
/// </summary>
public class FloorRulesTests
{
    [Theory]
    [InlineData(true, true, 12000)]   // 112 000 × 12 / 112, as the receipt's "shu jumladan QQS" row
    [InlineData(true, false, 0)]      // not a VAT payer: the receipt says so and no VAT is stored
    [InlineData(false, true, 0)]      // tax receipts off
    public void PaymentVatOnlyForAVatPayerWithTaxOn(bool taxEnabled, bool vatPayer, decimal vat)
    {
        var s = new AppSettings { TaxEnabled = taxEnabled, TaxVatPayer = vatPayer, TaxVatRate = 12 };
        Assert.Equal(vat, TaxCalculator.PaymentVat(s, 112000));
    }

    [Theory]
    [InlineData(1, "00702001001000000")] // the dish's own code
    [InlineData(2, "10202001001000000")] // blank code: the default from the tax settings
    [InlineData(9, "10202001001000000")] // a dish no longer on the menu
    public void MxikIsTheDishCodeElseTheDefault(int menuItemId, string mxik)
    {
        var data = new AppData { Settings = new AppSettings { TaxDefaultMxik = "10202001001000000" } };
        data.Menu.Add(new MenuItem { Id = 1, Name = "Osh", MxikCode = "00702001001000000" });
        data.Menu.Add(new MenuItem { Id = 2, Name = "Choy" });
        Assert.Equal(mxik, TaxCalculator.MxikOf(data, menuItemId));
    }
}

using System.Text.Json;
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>
/// Rules under the main window's service floor: the tax figures a payment stores beside its
/// receipt (VatOf, MxikOf) and a QR call marked handled from the strip.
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

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "QR menyu chaqiruvlarini")]
    public void StaffMayMarkAQrCallHandledButNotChangeIt(bool alterCall, string? refusal)
    {
        var stored = new AppData();
        stored.Roles.AddRange(DataMigrator.DefaultRoles());
        stored.QrCalls.Add(new QrCall { Id = 7, TableNo = 5, Type = "bill", Time = new DateTime(2026, 1, 10, 12, 0, 0), Text = "Hisob so'raldi" });
        var incoming = JsonSerializer.Deserialize<AppData>(JsonSerializer.Serialize(stored))!;
        incoming.QrCalls[0].Handled = true;
        if (alterCall) incoming.QrCalls[0].TableNo = 6;

        var check = ChangeAuthorizer.Check(stored, incoming, new PosUser { Name = "Ali", RoleName = "Ofitsiant" });
        if (refusal is null) Assert.Null(check);
        else Assert.Contains(refusal, check);
    }
}

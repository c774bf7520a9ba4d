using System.Text.Json;
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class ChangeAuthorizerTests
{
    private static AppData Stored()
    {
        var data = new AppData();
        data.Roles.AddRange(DataMigrator.DefaultRoles());
        data.Menu.Add(new MenuItem { Id = 1, Name = "Osh", Category = "Taomlar", Price = 30000 });
        data.Tables.Add(new TableOrder { TableNo = 4, OpenedAt = new DateTime(2026, 1, 10, 12, 0, 0) });
        data.Payments.Add(new PaymentRecord { ReceiptNo = "CHK-1", Type = "Naqd", Amount = 30000 });
        data.AuditLog.Add(new AuditRecord { User = "Admin", Action = "LOGIN" });
        data.QrCalls.Add(new QrCall { Id = 7, TableNo = 5, Type = "bill", Time = new DateTime(2026, 1, 10, 12, 0, 0), Text = "Hisob so'raldi" });
        return data;
    }

    [Theory]
    [InlineData("Ofitsiant", "price", "narxi")]
    [InlineData("Admin", "price", null)]
    [InlineData("Ofitsiant", "order", null)]
    [InlineData("Ofitsiant", "discount", "chegirma")]
    [InlineData("Kassir", "discount", null)]
    [InlineData("Ofitsiant", "payment", "to'lov qabul")]
    [InlineData("Kassir", "payment", null)]
    [InlineData("Kassir", "editPayment", "to'lovni o'zgartirish")]
    [InlineData("Admin", "dropAudit", "Audit")]
    [InlineData("Ofitsiant", "settings", "sozlamalar")]
    [InlineData("Ofitsiant", "qrHandled", null)]      // a QR call marked handled from the strip
    [InlineData("Ofitsiant", "qrAltered", "QR menyu chaqiruvlarini")]
    public void RoleDecidesWhatAClientMayChange(string role, string change, string? refusal)
    {
        var stored = Stored();
        var incoming = JsonSerializer.Deserialize<AppData>(JsonSerializer.Serialize(stored))!;
        switch (change)
        {
            case "price": incoming.Menu[0].Price = 1000; break;
            case "order": incoming.Tables[0].Lines.Add(new OrderLine { MenuItemId = 1, Name = "Osh", Price = 30000, Qty = 2 }); break;
            case "discount": incoming.Tables[0].DiscountAmount = 5000; break;
            case "payment": incoming.Payments.Add(new PaymentRecord { ReceiptNo = "CHK-2", Type = "Karta", Amount = 8000 }); break;
            case "editPayment": incoming.Payments[0].Amount = 1; break;
            case "dropAudit": incoming.AuditLog.Clear(); break;
            case "settings": incoming.Settings.ServicePercent = 20; break;
            case "qrHandled": incoming.QrCalls[0].Handled = true; break;
            case "qrAltered": (incoming.QrCalls[0].Handled, incoming.QrCalls[0].TableNo) = (true, 6); break;
        }
        var actor = new PosUser { Name = "X", RoleName = role };

        if (refusal is null)
        {
            Assert.Null(ChangeAuthorizer.Check(stored, incoming, actor));
            ChangeAuthorizer.Authorize(stored, incoming, actor);
        }
        else
        {
            Assert.Contains(refusal, ChangeAuthorizer.Check(stored, incoming, actor));
            Assert.Throws<UnauthorizedChangeException>(() => ChangeAuthorizer.Authorize(stored, incoming, actor));
        }
    }

    [Theory]
    [InlineData(3, 5, 0, true)]   // nothing dropped, one appended
    [InlineData(3, 5, 1, false)]  // the head was dropped below the cap
    [InlineData(3, 3, 1, true)]   // at the cap the head may go when as many are appended
    [InlineData(3, 2, 2, false)]  // more dropped than appended
    public void LogsOnlyGrowOrLoseTheirHeadAtTheCap(int stored, int cap, int dropped, bool allowed)
    {
        var old = Enumerable.Range(0, stored).ToList();
        var incoming = old.Skip(dropped).Append(100).ToList();
        Assert.Equal(allowed, ChangeAuthorizer.IsAppendOnly(old, incoming, cap));
    }
}

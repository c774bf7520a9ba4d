using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class DataMigratorTests
{
    // A document as an old version wrote it: no DataVersion, plaintext PINs, missing lists, blank fields.
    private const string OldDocument = """
    {
      "Users": [
        { "Id": 1, "Name": "Ali", "Pin": "4821", "Role": 0 },
        { "Id": 2, "Name": "Boss", "Pin": "9999", "Role": 2 },
        { "Id": 3, "Name": "Kassa", "Pin": "12a", "Role": 1 }
      ],
      "Roles": null,
      "Units": null,
      "Menu": [
        { "Id": 1, "Category": "Ichimliklar", "Name": "Choy", "Price": 5000, "PrinterGroup": "" },
        { "Id": 2, "Category": "Taomlar", "Name": "Osh", "Price": 30000, "PrinterGroup": "" }
      ],
      "Tables": [ { "TableNo": 3, "Lines": [ { "MenuItemId": 2, "Name": "Osh", "Price": 30000, "Qty": 1, "KitchenStatus": "" } ] } ],
      "Payments": [ { "ReceiptNo": "1", "Amount": 5000, "TableNo": null }, { "ReceiptNo": "2", "Amount": 30000, "TableNo": 3 } ],
      "Settings": { "Language": "" }
    }
    """;

    [Fact]
    public void OldDocumentIsBroughtUpToDateAndItsUsersCanLogIn()
    {
        var repo = new SqliteStateRepository(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
        repo.ImportJson(OldDocument);
        var data = repo.Load()!;
        Assert.True(DataMigrator.Migrate(data));
        repo.Save(data);

        var back = repo.Load()!;
        Assert.False(DataMigrator.Migrate(back)); // a second run changes nothing
        Assert.Equal(DataMigrator.CurrentDataVersion, back.DataVersion);
        Assert.Equal(4, back.Units.Count);
        Assert.Equal(4, back.PaymentTypes.Count);
        Assert.Equal(new[] { "Ichimliklar", "Taomlar" }, back.Categories.Select(c => c.Name));
        Assert.Single(back.Halls);
        Assert.Equal(24, back.TableDefinitions.Count);
        Assert.Equal(new[] { "Ofitsiant", "Kassir", "Admin" }, back.Roles.Select(r => r.Name));
        Assert.Equal(new[] { "Ofitsiant", "Admin", "Kassir" }, back.Users.Select(u => u.RoleName));
        Assert.Equal(new[] { "Bar", "Kitchen" }, back.Menu.Select(m => m.PrinterGroup));
        Assert.Equal("YANGI", back.Tables[0].Lines[0].KitchenStatus);
        Assert.Equal(new[] { "Delivery", "Table" }, back.Payments.Select(p => p.SourceType));
        Assert.Equal("uz-Latn", back.Settings.Language);

        // No plaintext PIN survives; a valid one is hashed, a well-known one must be changed,
        // an invalid one is dropped and must be set anew.
        Assert.All(back.Users, u => Assert.Null(u.Pin));
        Assert.True(PinHasher.Verify("4821", back.Users[0].PinHash));
        Assert.Equal(new[] { false, true, true }, back.Users.Select(u => u.MustChangePin));
        Assert.Equal("", back.Users[2].PinHash);

        var login = new PinAuthService(repo).Login("4821", "test");
        Assert.True(login.Success);
        Assert.Equal("Ali", login.User!.Name);
    }
}

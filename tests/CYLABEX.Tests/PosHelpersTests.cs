using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CYLABEX.Models;
using CYLABEX.Services;
using QrMenuSite;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>Admin delete rules, the report CSV field and the tables' QR links (Settings → QR menyu).</summary>
[Collection("LicenseGate")]
public sealed class PosHelpersTests
{
    [Fact]
    public async Task Printed_QR_links_open_each_tables_menu_on_the_site()
    {
        var site = SiteApp.Build("http://127.0.0.1:0");
        await site.StartAsync();
        try
        {
            var url = site.Urls.First();
            var repo = new SqliteStateRepository(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
            var data = new AppData { DataVersion = DataMigrator.CurrentDataVersion };
            data.Settings.QrMenuEnabled = true;
            data.Settings.QrMenuUrl = url;
            data.Categories.Add(new MenuCategory { Id = 1, Name = "Taomlar" });
            data.Menu.Add(new MenuItem { Id = 1, Category = "Taomlar", Name = "Osh", Price = 35000 });
            data.TableDefinitions.Add(new TableDefinition { Id = 1, Number = 1, Name = "Stol 1" });
            data.TableDefinitions.Add(new TableDefinition { Id = 2, Number = 2, Name = "Stol 2", QrToken = "old2" });
            // What QrMenuPrint_Click does before printing: tokens for the tables without one.
            Assert.Equal(1, PosHelpers.AssignQrTokens(data.TableDefinitions, renew: false));
            Assert.Equal("old2", data.TableDefinitions[1].QrToken);
            repo.Save(data);

            LicenseGate.Update("PRO", 0, true);
            using var bridge = new QrMenuBridgeService(repo, () => new NodeSettings(), () => { }, _ => Task.CompletedTask);
            await bridge.TickAsync();
            Assert.StartsWith("Ulangan", bridge.Status);

            using var guest = new HttpClient();
            foreach (var table in data.TableDefinitions)
            {
                var link = PosHelpers.QrMenuLink(url, table.QrToken)!;
                Assert.StartsWith(url + "/menu.php?t=", link);
                Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync(link)).StatusCode);
                var menu = await guest.GetFromJsonAsync<JsonElement>(link.Replace("menu.php", "api/menu.php"));
                Assert.Equal(table.Number, menu.GetProperty("table").GetInt32());
            }
        }
        finally { await site.DisposeAsync(); }
    }

    [Fact]
    public void New_tokens_replace_every_table_token_with_distinct_ones()
    {
        var tables = new List<TableDefinition> { new() { QrToken = "a" }, new() { QrToken = "b" }, new() };
        Assert.Equal(3, PosHelpers.AssignQrTokens(tables, renew: true));
        Assert.Equal(3, tables.Select(t => t.QrToken).Distinct().Count());
        Assert.DoesNotContain(tables, t => t.QrToken is "a" or "b" || t.QrToken.Length != 24);
        Assert.Null(PosHelpers.QrMenuLink("menu.example.uz", "x"));
    }

    [Fact]
    public void Deleting_is_refused_where_it_would_leave_the_data_broken()
    {
        var data = new AppData();
        var osh = new MenuItem { Id = 1, Name = "Osh", Category = "Taomlar" };
        var choy = new MenuItem { Id = 2, Name = "Choy", Category = "Ichimliklar" };
        data.Menu.AddRange([osh, choy]);
        data.Tables.Add(new TableOrder { TableNo = 5, Lines = [new OrderLine { MenuItemId = 1 }] });
        data.Tables.Add(new TableOrder { TableNo = 6, IsOpen = false, Lines = [new OrderLine { MenuItemId = 2 }] });
        data.Deliveries.Add(new DeliveryOrder { Status = "Yetkazildi", Lines = [new OrderLine { MenuItemId = 2 }] });
        Assert.NotNull(PosHelpers.DeleteRefusal(data, osh));
        Assert.Null(PosHelpers.DeleteRefusal(data, choy));

        Assert.NotNull(PosHelpers.DeleteRefusal(data, new MenuCategory { Name = "taomlar" }));
        Assert.Null(PosHelpers.DeleteRefusal(data, new MenuCategory { Name = "Salatlar" }));

        data.TableDefinitions.AddRange([new TableDefinition { Number = 5, HallId = 1 }, new TableDefinition { Number = 6, HallId = 1 }]);
        Assert.NotNull(PosHelpers.DeleteRefusal(data, data.TableDefinitions[0]));
        Assert.Null(PosHelpers.DeleteRefusal(data, data.TableDefinitions[1]));
        Assert.NotNull(PosHelpers.DeleteRefusal(data, new HallDefinition { Id = 1 }));
        Assert.Null(PosHelpers.DeleteRefusal(data, new HallDefinition { Id = 2 }));

        data.Recipes.Add(new RecipeDefinition { TargetIngredientId = 7, Lines = [new RecipeLine { IngredientId = 8 }] });
        Assert.NotNull(PosHelpers.DeleteRefusal(data, new Ingredient { Id = 7 }));
        Assert.NotNull(PosHelpers.DeleteRefusal(data, new Ingredient { Id = 8 }));
        Assert.Null(PosHelpers.DeleteRefusal(data, new Ingredient { Id = 9 }));
    }

    [Fact]
    public void A_role_in_use_or_the_last_admin_role_stays()
    {
        var admin = new RoleProfile { Name = "Admin", CanAdmin = true };
        var boss = new RoleProfile { Name = "Boshliq", CanAdmin = true };
        var waiter = new RoleProfile { Name = "Ofitsiant" };
        var data = new AppData { Roles = [admin, boss, waiter] };
        data.Users.Add(new PosUser { Name = "Ali", RoleName = "ofitsiant" });
        data.Users.Add(new PosUser { Name = "Vali", Role = UserRole.Admin });
        Assert.NotNull(PosHelpers.DeleteRefusal(data, waiter));
        Assert.NotNull(PosHelpers.DeleteRefusal(data, admin)); // Vali's base role
        Assert.Null(PosHelpers.DeleteRefusal(data, boss));

        data.Roles.Remove(boss);
        Assert.True(PosHelpers.LosesLastAdmin(data, admin, new RoleProfile { CanAdmin = false }));
        Assert.False(PosHelpers.LosesLastAdmin(data, admin, new RoleProfile { CanAdmin = true }));
        data.Users.Clear();
        Assert.NotNull(PosHelpers.DeleteRefusal(data, admin));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("Osh", "Osh")]
    [InlineData("Stol 5, zal", "\"Stol 5, zal\"")]
    [InlineData("2 \"katta\"", "\"2 \"\"katta\"\"\"")]
    [InlineData("a\nb", "\"a\nb\"")]
    public void Csv_quotes_a_field_only_when_it_must(string? value, string expected) =>
        Assert.Equal(expected, PosHelpers.Csv(value));
}

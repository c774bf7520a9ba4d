using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using CYLABEX.Models;
using CYLABEX.Services;
using TelegramBotApiStub;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>
/// The one AppStore of the process (AppStore.Current), started as the SERVER over the test data
/// folder; node.json points its LAN API at a free port and Telegram at the Bot API stand-in.
/// </summary>
public sealed class AppStoreFixture : IAsyncLifetime
{
    public BotApiServer Api { get; private set; } = null!;
    /// <summary>The day the store started, named by its daily backup.</summary>
    public DateTime StartDay { get; } = DateTime.Today;
    public AppStore Store => AppStore.Current;
    public static string DbPath => Path.Combine(AppPaths.DataRoot, "cylabex.db");
    /// <summary>What Save would show in a message box.</summary>
    public List<string> Messages { get; } = new();

    public async Task InitializeAsync()
    {
        Api = await BotApiServer.StartAsync();
        // Port 0 lets the OS pick a free loopback port. The probe is stopped once the port is
        // saved, so the store can bind it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // node.json must be written before Store is first read below, or the IsServer check fails.
        NodeSettingsService.Save(new NodeSettings { Mode = "Server", ApiPort = ((IPEndPoint)probe.LocalEndpoint).Port, TelegramApiBaseUrl = Api.Url });
        probe.Stop();
        // A refused Save would otherwise show a message box. Collecting the text instead lets a
        // test check it.
        AppStore.SaveMessage = (text, _) => Messages.Add(text);
        Assert.True(Store.IsServer);
    }

    public async Task DisposeAsync() => await Api.DisposeAsync();
}

[CollectionDefinition(Name)]
public sealed class AppStoreCollection : ICollectionFixture<AppStoreFixture>
{
    public const string Name = "AppStore";
}

/// <summary>
/// Every test here shares one store and database, so changes made by one test (PINs, payments,
/// Telegram settings) remain for the others.
/// </summary>
[Collection(AppStoreCollection.Name)]
public sealed class AppStoreTests
{
    private readonly AppStoreFixture _fx;
    private AppStore Store => _fx.Store;

    public AppStoreTests(AppStoreFixture fx)
    {
        _fx = fx;
        // Each test starts logged out, whatever the previous test left.
        Store.Logout();
    }

    [Fact]
    public async Task FirstStartSeeds_SeededPinLogsInAndMustBeChanged()
    {
        // These are the seeded counts on first start: 9 menu items and 24 tables.
        Assert.Equal(9, Store.Data.Menu.Count);
        Assert.Equal(24, Store.Data.TableDefinitions.Count);
        var login = await Store.LoginAsync("1111");
        Assert.True(login.Success);
        Assert.Equal("Kassir", Store.CurrentUser!.Name);
        Assert.True(login.User!.MustChangePin);
        Assert.False((await Store.LoginAsync("0000")).Success);
    }

    [Fact]
    public async Task SetPin_LetsNewPinInAndNotTheOld()
    {
        var admin = await Store.LoginAsync("9999");
        // The third argument false marks the user's own change, so it need not be changed at the
        // next login.
        Assert.Null(await Store.SetPinAsync(admin.User!.Id, "4827", false));
        Store.Logout();
        Assert.False((await Store.LoginAsync("9999")).Success);
        var again = await Store.LoginAsync("4827");
        Assert.True(again.Success);
        Assert.False(again.User!.MustChangePin);

        // An admin's reset (two arguments) must be changed at the next login.
        var waiter = Store.Data.Users.Single(u => u.Name == "Ofitsiant");
        Assert.Null(await Store.SetPinAsync(waiter.Id, "3958"));
        Store.Logout();
        Assert.True((await Store.LoginAsync("3958")).User!.MustChangePin);
        Assert.Equal(new[] { "PIN_CHANGE", "PIN_RESET" }, Store.Data.AuditLog.TakeLast(2).Select(a => a.Action));
    }

    [Fact]
    public async Task Save_RefusedAfterAnotherWriter_RefreshPicksItsChangeUp()
    {
        // A second repository on the same file acts as another terminal writing behind the store's
        // back.
        var other = new SqliteStateRepository(AppStoreFixture.DbPath);
        other.Update(d => { d.Settings.RestaurantName = "Boshqa terminal"; return true; });
        Assert.True(await Store.RefreshAsync());
        Assert.Equal("Boshqa terminal", Store.Data.Settings.RestaurantName);

        // This write lands after the refresh, so the store's copy is stale when Save runs.
        other.Update(d => { d.Settings.RestaurantName = "Uchinchi"; return true; });
        Store.Data.Settings.ServicePercent = 12m;
        Assert.False(Store.Save());
        Assert.Contains("boshqa terminalda o'zgardi", _fx.Messages[^1]);
        // The refused Save wrote nothing: ServicePercent stays 5, not 12. The store also reloads
        // the other terminal's name.
        Assert.Equal(("Uchinchi", 5m), (other.Load()!.Settings.RestaurantName, other.Load()!.Settings.ServicePercent));
        Assert.Equal("Uchinchi", Store.Data.Settings.RestaurantName);
    }

    [Fact]
    public async Task PaymentsBetween_JoinsArchivedPaymentsForAnOldRange()
    {
        var old = DateTime.Now.AddDays(-60);
        Store.Data.Payments.Add(new PaymentRecord { ReceiptNo = "A-60", Time = old, Type = "Naqd", Amount = 50_000 });
        Store.Data.Payments.Add(new PaymentRecord { ReceiptNo = "B-1", Time = DateTime.Now.AddHours(-1), Type = "Naqd", Amount = 20_000 });
        // C-30 sits just past 30 days, so the range below must find it whether or not the archive
        // took it.
        Store.Data.Payments.Add(new PaymentRecord { ReceiptNo = "C-30", Time = DateTime.Now.AddDays(-30.2), Type = "Naqd", Amount = 30_000 });
        Assert.True(Store.Save());
        // At least A-60 must be archived, or the check that it left the live data proves nothing.
        Assert.True(new SqliteStateRepository(AppStoreFixture.DbPath).ArchiveOlderThan(DateTime.Now - AppStore.LiveHistory) > 0);
        await Store.RefreshAsync();
        Assert.DoesNotContain(Store.Data.Payments, p => p.ReceiptNo == "A-60");

        var range = Store.PaymentsBetween(old.AddDays(-1), DateTime.Now);
        Assert.Contains(range, p => p.ReceiptNo == "A-60");
        // Single shows that joining archive and live data does not list B-1 twice.
        Assert.Single(range, p => p.ReceiptNo == "B-1");
        Assert.DoesNotContain(Store.PaymentsBetween(DateTime.Now.AddDays(-2), DateTime.Now), p => p.ReceiptNo == "A-60");
        Assert.Contains(Store.PaymentsBetween(DateTime.Now.AddDays(-30.5), DateTime.Now), p => p.ReceiptNo == "C-30");
    }

    [Fact]
    public void Backup_ThenRestore_BringsDataBack()
    {
        var file = Store.CreateBackup();
        Assert.StartsWith(AppPaths.BackupRoot, file);
        var name = Store.Data.Menu[0].Name;
        Store.Data.Menu[0].Name = "O'zgargan";
        Assert.True(Store.Save());

        // Restore replaces both the in-memory data and the database file.
        Store.RestoreBackup(file);
        Assert.Equal(name, Store.Data.Menu[0].Name);
        Assert.Equal(name, new SqliteStateRepository(AppStoreFixture.DbPath).Load()!.Menu[0].Name);
    }

    /// <summary>
    /// StartDay is taken when the fixture is built, so the name still matches if the test runs past
    /// midnight.
    /// </summary>
    [Fact]
    public void ServerStart_WritesTheDailyBackup() =>
        Assert.True(File.Exists(Path.Combine(AppPaths.BackupRoot, "Auto", $"CYLABEX_{_fx.StartDay:yyyyMMdd}.db")));

    [Fact]
    public void Diagnostics_ReportModeDatabaseAndShift()
    {
        var text = Store.RunDiagnostics();
        Assert.Contains("Rejim: SERVER", text);
        Assert.Contains("SQLite: OK", text);
        Assert.Contains("Baza: " + AppStoreFixture.DbPath, text);
        // Other tests may open or close the shift, so the expected line follows the current state.
        Assert.Contains(Store.Data.Shift.IsOpen ? $"Smena: #{Store.Data.Shift.Number} OCHIQ" : "Smena: YOPIQ", text);
    }

    [Fact]
    public async Task TelegramTestAndShiftReport_ReachTheBotApi()
    {
        var token = (string)_fx.Api.World.CreateBot()["token"]!;
        var channel = _fx.Api.World.CreateChannel("Dastavka", null, token)["id"]!.ToString();
        Assert.Null(Store.SaveTelegramSettings(true, token, channel));
        Assert.Null(await Store.SendTelegramTestAsync());
        Assert.Contains("test xabar", (string)Assert.Single(_fx.Api.World.Messages(token, channel))["text"]!);

        // A Telegram bot can only message a user who has sent /start, so the report chat has to do
        // that first.
        _fx.Api.World.UserMessage(token, 712345678, "/start", "Direktor");
        Assert.Null(Store.SaveTelegramReportSettings("712345678", "Direktor", false, false, "23:30", false));
        Assert.Null(await Store.SendShiftReportNowAsync());
        Assert.Contains(_fx.Api.World.Messages(token, "712345678"), m => ((string)m["text"]!).Contains("HISOBOT"));
    }

    [Fact]
    public async Task BackupToTelegram_ReachesTheReportChat_DatabaseReadsBack()
    {
        var token = (string)_fx.Api.World.CreateBot()["token"]!;
        _fx.Api.World.UserMessage(token, 712345679, "/start", "Direktor");
        // The channel is off and empty: the backup goes to the report chat alone.
        Assert.Null(Store.SaveTelegramSettings(false, token, ""));
        Assert.Null(Store.SaveTelegramReportSettings("712345679", "Direktor", false, false, "23:30", false));
        Assert.Null(await Store.SendBackupToTelegramAsync());

        // The backup arrives as one zip holding a single database file.
        var document = Assert.Single(_fx.Api.World.Messages(token, "712345679"), m => m["document"] != null)["document"]!;
        using var zip = new ZipArchive(new MemoryStream(_fx.Api.World.FileBytes((string)document["file_id"]!)!));
        var db = Path.Combine(TestSetup.NewFolder(), "backup.db");
        zip.Entries.Single().ExtractToFile(db);
        Assert.Equal(Store.Data.Settings.RestaurantName, new SqliteStateRepository(db).Load()!.Settings.RestaurantName);
    }
}

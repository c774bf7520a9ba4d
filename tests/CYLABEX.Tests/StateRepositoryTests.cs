/*
 * Checks the SQLite repository's save and load round trip, its revision check on conditional
 * saves, and its refusal to overwrite data of a newer format, each test on a new database file.
 */
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class StateRepositoryTests
{
    private static SqliteStateRepository NewRepo() => new(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));

    [Fact]
    public void SavedDataComesBackAndStaleRevisionIsRefused()
    {
        var repo = NewRepo();
        var data = new AppData { DataVersion = DataMigrator.CurrentDataVersion };
        data.Settings.RestaurantName = "Test oshxona";
        var saved = repo.Save(data);

        var loaded = repo.Load()!;
        Assert.Equal("Test oshxona", loaded.Settings.RestaurantName);
        Assert.Equal(saved.Revision, repo.GetRevision());

        loaded.Settings.RestaurantName = "Yangi nom";
        // SaveIfRevision succeeds when the stored revision still equals the one passed in. A
        // mismatch gives null and writes nothing.
        Assert.NotNull(repo.SaveIfRevision(loaded, saved.Revision));
        // A writer still holding the old revision is refused and changes nothing.
        Assert.Null(repo.SaveIfRevision(data, saved.Revision));
        Assert.Equal("Yangi nom", repo.Load()!.Settings.RestaurantName);
    }

    [Fact]
    public void DocumentOfNewerFormatIsNeverOverwritten()
    {
        var repo = NewRepo();
        // The repository stores a document whose DataVersion is ahead of the code, and a later
        // Save over it throws NewerDataFormatException.
        repo.Save(new AppData { DataVersion = DataMigrator.CurrentDataVersion + 1 });
        Assert.Throws<NewerDataFormatException>(() => repo.Save(new AppData { DataVersion = DataMigrator.CurrentDataVersion }));
    }
}

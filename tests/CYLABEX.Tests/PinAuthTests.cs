/*
 * Exercises PIN login, sessions, lockout, PIN strength and PIN changes against a PinAuthService
 * built over a fresh SQLite repository seeded with three users. The service reads the time through
 * a delegate that returns the mutable _now field, so tests move time forward by adding to that
 * field instead of waiting. xUnit builds a new instance for each test, so each test also gets its
 * own database folder and no sessions or failed attempts carry over.
 */
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class PinAuthTests
{
    private DateTime _now = new(2026, 1, 10, 9, 0, 0, DateTimeKind.Utc);
    private readonly SqliteStateRepository _repo;
    private readonly PinAuthService _auth;

    public PinAuthTests()
    {
        _repo = new SqliteStateRepository(Path.Combine(TestSetup.NewFolder(), "cylabex.db"));
        var data = new AppData { DataVersion = DataMigrator.CurrentDataVersion };
        data.Roles.AddRange(DataMigrator.DefaultRoles());
        // Adds a role with the employee-management right. The second user holds this role, and
        // PinChangeRules relies on it when that user tries to change the admin's PIN.
        data.Roles.Add(new RoleProfile { Id = 4, Name = "Menejer", CanManageEmployees = true });
        // Only the PinHasher hash of each PIN is stored; the plain PINs are what the tests type at
        // login.
        data.Users.AddRange(new[]
        {
            new PosUser { Id = 1, Name = "Ali", PinHash = PinHasher.Hash("4821"), RoleName = "Ofitsiant" },
            new PosUser { Id = 2, Name = "Vali", PinHash = PinHasher.Hash("5930"), RoleName = "Menejer" },
            new PosUser { Id = 3, Name = "Admin", PinHash = PinHasher.Hash("7064"), RoleName = "Admin", Role = UserRole.Admin },
        });
        _repo.Save(data);
        _auth = new PinAuthService(_repo, () => _now);
    }

    /// <summary>
    /// Logs in from the fixed source "test" and keeps only the token, so callers must pass a PIN
    /// that works.
    /// </summary>
    private string Token(string pin) => _auth.Login(pin, "test").Token;

    [Fact]
    public void LoginOpensSessionThatOutlivesRestartUntilLogoutOrExpiry()
    {
        var login = _auth.Login("4821", "kassa-1");
        Assert.True(login.Success);
        Assert.Equal("", login.User!.PinHash); // the hash never leaves the server

        Assert.Equal("Ali", _auth.ResolveSession(login.Token)!.Name);
        // Another service over the same database (a restart) finds the session by its stored hash.
        Assert.Equal("Ali", new PinAuthService(_repo, () => _now).ResolveSession(login.Token)!.Name);
        _auth.Logout(login.Token);
        Assert.Null(_auth.ResolveSession(login.Token));

        var second = Token("4821");
        // Moving forward by exactly SessionLifetime already expires the session, so a session that
        // has lasted its full lifetime counts as expired.
        _now += PinAuthService.SessionLifetime;
        Assert.Null(_auth.ResolveSession(second));
        Assert.Null(_auth.ResolveSession("nonsense"));
    }

    [Fact]
    public void DeactivatedUserLosesSessionAndCannotLogIn()
    {
        var token = Token("4821");
        // Deactivation is written straight to the repository. The asserts show that both session
        // resolution and login check the stored Active flag.
        _repo.Update(d => { d.Users[0].Active = false; return true; });
        Assert.Null(_auth.ResolveSession(token));
        Assert.False(_auth.Login("4821", "test").Success);
    }

    [Fact]
    public void FiveWrongPinsLockTheSourceForThirtySeconds()
    {
        // The first MaxFailedAttempts − 1 wrong PINs report no wait. The next wrong PIN starts the
        // lock, which is reported as 30 seconds.
        for (var i = 0; i < PinAuthService.MaxFailedAttempts - 1; i++)
            Assert.Equal(0, _auth.Login("1357", "kassa-1").RetryAfterSeconds);
        Assert.Equal(30, _auth.Login("1357", "kassa-1").RetryAfterSeconds);

        // Locked: even the right PIN is refused from that source, but not from another.
        var locked = _auth.Login("4821", "kassa-1");
        Assert.False(locked.Success);
        Assert.Equal(30, locked.RetryAfterSeconds);
        Assert.True(_auth.Login("4821", "kassa-2").Success);

        // After 29.2 seconds the remaining 0.8 second is reported as 1, so the wait rounds up. One
        // more second ends the lock.
        _now += TimeSpan.FromSeconds(29.2);
        Assert.Equal(1, _auth.Login("4821", "kassa-1").RetryAfterSeconds);
        _now += TimeSpan.FromSeconds(1);
        Assert.True(_auth.Login("4821", "kassa-1").Success);
    }

    [Theory]
    [InlineData("4821", null)]
    [InlineData("1111", "Juda oson")]
    [InlineData("1234", "Juda oson")]
    [InlineData("8765", "Juda oson")]
    [InlineData("1661", "Juda oson")]
    [InlineData("12a4", "4 ta raqam")]
    [InlineData("482", "4 ta raqam")]
    [InlineData("٤٨٢١", "4 ta raqam")]
    public void WeakOrMalformedPinIsRefused(string pin, string? error)
    {
        // A null result means the PIN is acceptable; otherwise the result is a message. Digits
        // from another script are refused like letters.
        var problem = PinHasher.ValidateStrength(pin);
        if (error is null) Assert.Null(problem);
        else Assert.Contains(error, problem);
    }

    [Fact]
    public void PinChangeRules()
    {
        string Set(string token, int userId, string pin)
            => _auth.SetPin(new SetPinRequest { Token = token, UserId = userId, NewPin = pin }).Error;

        var waiter = Token("4821");
        var manager = Token("5930");
        var admin = Token("7064");

        // Each call breaks one rule: an unknown token, a weak PIN, an unchanged PIN, a PIN another
        // user already has (5930), another user's PIN without the right, the admin's PIN changed
        // by a non-admin, and an unknown user id.
        Assert.Contains("Sessiya", Set("expired", 1, "2468"));
        Assert.Contains("Juda oson", Set(waiter, 1, "1111"));
        Assert.Contains("farq qilishi", Set(waiter, 1, "4821"));
        Assert.Contains("band", Set(waiter, 1, "5930"));
        Assert.Contains("huquqingiz yo'q", Set(waiter, 2, "2468"));
        Assert.Contains("faqat administrator", Set(manager, 3, "2468"));
        Assert.Contains("topilmadi", Set(admin, 99, "2468"));
    }
}

/*
 * Handles PIN login, token sessions and PIN changes for POS users. Login first checks whether the
 * source is locked out, then finds the first active user whose stored PBKDF2 hash matches the PIN.
 * On success it issues a random token, keeps the raw token in memory and saves only its SHA-256
 * hash and expiry through the repository. ResolveSession reads the memory cache and falls back to
 * the repository by hash, and it drops sessions that have expired or whose user is no longer
 * active. Failed logins are counted per source under a lock. The static helpers blank hashes in
 * data sent to clients and restore stored PIN and pairing fields in data coming back.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// PIN orqali kirish va tokenli sessiyalar. Tokenlar xotirada keshlanadi,
/// bazada esa faqat ularning SHA-256 hashi saqlanadi. Noto'g'ri urinishlar
/// manba bo'yicha cheklanadi.
/// </summary>
public sealed class PinAuthService
{
    /// <summary>Bir manba uchun shuncha noto'g'ri urinish → vaqtincha bloklash.</summary>
    public const int MaxFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(16);
    private readonly SqliteStateRepository _repo;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Keyed by the raw token. Only this dictionary holds raw tokens; the repository sees only
    /// their hashes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly object _throttleGate = new();
    /// <summary>
    /// One entry per source string, created on its first failure. Guarded by _throttleGate together
    /// with the Throttle fields.
    /// </summary>
    private readonly Dictionary<string, Throttle> _throttles = [];
    /// <summary>
    /// If more than this much time passed since a source's last failure, its failure count starts
    /// again from zero.
    /// </summary>
    private static readonly TimeSpan FailureMemory = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every expiry and lockout time is read from this clock delegate, which defaults to
    /// DateTime.UtcNow.
    /// </summary>
    public PinAuthService(SqliteStateRepository repo, Func<DateTime>? utcNow = null)
    {
        _repo = repo;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public LoginResponse Login(string pin, string source)
    {
        // The lockout is checked before any data is loaded or any hash is computed. Attempts made
        // while locked are not counted as failures.
        var locked = SecondsLocked(source);
        if (locked > 0)
        {
            return new LoginResponse
            {
                Error = $"Ko'p marta noto'g'ri PIN kiritildi. {locked} soniyadan keyin urinib ko'ring.",
                RetryAfterSeconds = locked
            };
        }

        var data = _repo.Load();
        // A PIN with the wrong format skips hashing and counts as a failure, and so does a null
        // load result. Otherwise Verify runs a full PBKDF2 check against each active user in turn
        // until one matches.
        var user = PinHasher.IsValidPin(pin)
            ? data?.Users.FirstOrDefault(u => u.Active && PinHasher.Verify(pin, u.PinHash))
            : null;
        if (user is null)
        {
            return RegisterFailure(source);
        }

        // Expired sessions are cleared from the cache and the repository on each successful login.
        PruneExpiredSessions();
        // 32 random bytes become a 64-character uppercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var session = new Session(user.Id, _utcNow() + SessionLifetime);
        _sessions[token] = session;
        _repo.SaveSession(HashToken(token), session.UserId, session.ExpiresUtc);
        return new LoginResponse { Success = true, Token = token, User = PublicCopy(user) };
    }

    private LoginResponse RegisterFailure(string source)
    {
        lock (_throttleGate)
        {
            if (!_throttles.TryGetValue(source, out var throttle))
            {
                _throttles[source] = throttle = new Throttle();
            }
            var now = _utcNow();
            // For example, four failures followed by another one six minutes later leaves the
            // count at 1, not 5.
            if (now - throttle.LastFailureUtc > FailureMemory)
            {
                throttle.Failures = 0;
            }
            throttle.LastFailureUtc = now;
            throttle.Failures++;
            // The first four failures inside the window get a plain error. The fifth sets a
            // 30-second lock and resets the count to 0, so five more failures are needed for the
            // next lock.
            if (throttle.Failures < MaxFailedAttempts)
            {
                return new LoginResponse { Error = "PIN noto'g'ri" };
            }
            throttle.Failures = 0;
            throttle.LockedUntilUtc = _utcNow() + LockoutDuration;
        }
        // The warning is logged after the lock is released.
        AppLog.Warn($"PIN: {source} manbasidan {MaxFailedAttempts} marta noto'g'ri urinish, {LockoutDuration.TotalSeconds:0} soniyaga bloklandi.");
        return new LoginResponse
        {
            Error = $"Ko'p marta noto'g'ri PIN kiritildi. {LockoutDuration.TotalSeconds:0} soniya kuting.",
            RetryAfterSeconds = (int)LockoutDuration.TotalSeconds
        };
    }

    private int SecondsLocked(string source)
    {
        lock (_throttleGate)
        {
            if (!_throttles.TryGetValue(source, out var throttle))
            {
                return 0;
            }
            var remaining = throttle.LockedUntilUtc - _utcNow();
            // Ceiling rounds up, so 12.3 seconds left is reported as 13. A source that was never
            // locked has LockedUntilUtc at DateTime's default, which gives a negative remainder
            // and so 0.
            return remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
        }
    }

    /// <summary>Tokenni tekshiradi; mos kelmasa null.</summary>
    public PosUser? ResolveSession(string? token, AppData? data = null)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        // On a cache miss the session is restored from the repository by token hash and cached
        // again, so tokens issued before a restart still resolve.
        if (!_sessions.TryGetValue(token, out var session))
        {
            // Keshda yo'q — sessiyani bazadan tiklaymiz.
            var row = _repo.LoadSession(HashToken(token));
            if (row is null)
            {
                return null;
            }
            session = new Session(row.Value.UserId, row.Value.ExpiresUtc);
            _sessions[token] = session;
        }
        // The expiry check covers both cached and restored sessions, and Logout removes the
        // session from both places.
        if (session.ExpiresUtc <= _utcNow())
        {
            Logout(token);
            return null;
        }
        // Callers that already hold AppData can pass it in to skip a second load. If the user was
        // deleted or deactivated, the session is removed.
        var user = (data ?? _repo.Load())?.Users.FirstOrDefault(u => u.Id == session.UserId && u.Active);
        if (user is null)
        {
            Logout(token);
        }
        return user;
    }

    public void Logout(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return;
        }
        _sessions.TryRemove(token, out _);
        _repo.DeleteSession(HashToken(token));
    }

    /// <summary>Token SHA-256 da hashlanadi — xom token hech qachon bazaga bormaydi.</summary>
    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public SetPinResponse SetPin(SetPinRequest request)
    {
        // The acting user comes from the token. Checks that need current data run inside the
        // Update callback, which returns false to reject and passes its reason out through the
        // captured error variable.
        var actor = ResolveSession(request.Token);
        if (actor is null)
        {
            return new SetPinResponse { Error = "Sessiya tugagan. Qayta kiring." };
        }
        var problem = PinHasher.ValidateStrength(request.NewPin);
        if (problem is not null)
        {
            return new SetPinResponse { Error = problem };
        }
        string? error = null;
        var result = _repo.Update(data =>
        {
            var target = data.Users.FirstOrDefault(u => u.Id == request.UserId);
            if (target is null)
            {
                error = "Xodim topilmadi.";
                return false;
            }
            var self = target.Id == actor.Id;
            // A user may always change their own PIN. Changing someone else's needs
            // CanManageEmployees.
            if (!self && !CanManageEmployees(actor, data))
            {
                error = "Boshqa xodimning PINini o'zgartirishga huquqingiz yo'q.";
                return false;
            }
            // Administrator akkauntini administrator bo'lmagan xodim boshqara olmaydi.
            if (!self && ChangeAuthorizer.RoleOf(target, data).CanAdmin
                && !ChangeAuthorizer.RoleOf(actor, data).CanAdmin)
            {
                error = "Administrator PINini faqat administrator o'zgartira oladi.";
                return false;
            }
            // Verify is needed here because each hash has its own salt, so two hash strings cannot
            // be compared directly.
            if (PinHasher.Verify(request.NewPin, target.PinHash))
            {
                error = "Yangi PIN eskisidan farq qilishi kerak.";
                return false;
            }
            // Band PIN — kirishda xodim PIN bo'yicha topiladi.
            if (data.Users.Any(u => u.Id != target.Id && PinHasher.Verify(request.NewPin, u.PinHash)))
            {
                error = "Bu PIN band. Boshqa PIN tanlang.";
                return false;
            }
            target.PinHash = PinHasher.Hash(request.NewPin);
            // The forced-change flag can only be set by a reset of another user's PIN; changing
            // your own PIN clears it.
            target.MustChangePin = !self && request.MustChange;
            data.AuditLog.Add(new AuditRecord
            {
                User = actor.Name,
                Action = self ? "PIN_CHANGE" : "PIN_RESET",
                Entity = "USER",
                Detail = target.Name
            });
            return true;
        });
        // A null Update result reports the error set by the callback, or a generic message if the
        // callback set none.
        return result is null
            ? new SetPinResponse { Error = error ?? "PIN saqlanmadi." }
            : new SetPinResponse { Success = true, Revision = result.Revision };
    }

    /// <summary>
    /// Roles are matched by name, ignoring case. The fallback to UserRole.Admin applies only when
    /// no role matches the name.
    /// </summary>
    private static bool CanManageEmployees(PosUser actor, AppData data)
    {
        var role = data.Roles.FirstOrDefault(r => r.Name.Equals(actor.RoleName, StringComparison.OrdinalIgnoreCase));
        return role?.CanManageEmployees == true || role?.CanAdmin == true
            || (role is null && actor.Role == UserRole.Admin);
    }

    private void PruneExpiredSessions()
    {
        var now = _utcNow();
        // A ConcurrentDictionary can be modified while it is being enumerated, so removing entries
        // inside this loop does not throw.
        foreach (var pair in _sessions)
        {
            if (pair.Value.ExpiresUtc <= now)
            {
                _sessions.TryRemove(pair.Key, out _);
            }
        }
        _repo.PruneSessions(now);
    }

    /// <summary>Klient nusxasi — PIN hashi tarmoqqa chiqarilmaydi.</summary>
    public static PosUser PublicCopy(PosUser u) => new()
    {
        Id = u.Id, Name = u.Name, PinHash = "", MustChangePin = u.MustChangePin,
        Role = u.Role, RoleName = u.RoleName, Active = u.Active
    };

    /// <summary>
    /// Klientga yuboriladigan ma'lumotdan PIN va juftlash-kod hashlarini olib tashlaydi.
    /// </summary>
    public static void StripPinHashes(AppData data)
    {
        // Changes the given object in place.
        foreach (var u in data.Users)
        {
            u.PinHash = "";
            u.Pin = null;
        }
        foreach (var courier in data.Couriers)
        {
            courier.PairCodeHash = "";
        }
    }

    /// <summary>
    /// Klientdan kelgan ma'lumotdagi PIN va kuryer juftlash maydonlarini saqlangan
    /// qiymatlar bilan almashtiradi — klient ularni o'zgartira olmaydi.
    /// </summary>
    public static void PreserveStoredPins(AppData incoming, AppData? stored)
    {
        // A user with no stored match gets an empty hash and MustChangePin set to true. A courier
        // with no stored match gets empty pairing fields.
        foreach (var user in incoming.Users)
        {
            var original = stored?.Users.FirstOrDefault(u => u.Id == user.Id);
            user.Pin = null;
            user.PinHash = original?.PinHash ?? "";
            user.MustChangePin = original?.MustChangePin ?? true;
        }
        foreach (var courier in incoming.Couriers)
        {
            var original = stored?.Couriers.FirstOrDefault(c => c.Id == courier.Id);
            courier.PairCodeHash = original?.PairCodeHash ?? "";
            courier.PairCodeExpiresUtc = original?.PairCodeExpiresUtc;
            courier.PairedDevice = original?.PairedDevice ?? "";
            courier.PairedAt = original?.PairedAt;
        }
    }

    private sealed record Session(int UserId, DateTime ExpiresUtc);

    private sealed class Throttle
    {
        public int Failures;
        public DateTime LockedUntilUtc;
        public DateTime LastFailureUtc;
    }
}

/// <summary>
/// PIN hashlash: tuzli PBKDF2-SHA256, format "pbkdf2$iteratsiya$tuz$hash".
/// </summary>
public static class PinHasher
{
    /// <summary>
    /// PinHasher stores hashes as prefix, iteration count, base64 salt and base64 hash, separated
    /// by '$'.
    /// </summary>
    public const int PinLength = 4;
    private const int Iterations = 20_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const string Prefix = "pbkdf2";

    /// <summary>
    /// char.IsAsciiDigit accepts only '0' to '9', so digits from other scripts fail.
    /// </summary>
    public static bool IsValidPin([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? pin)
        => pin is not null && pin.Length == PinLength && pin.All(char.IsAsciiDigit);

    /// <summary>Zaif PIN bo'lsa xato matni, aks holda null.</summary>
    public static string? ValidateStrength(string pin)
    {
        if (!IsValidPin(pin))
        {
            return $"PIN aynan {PinLength} ta raqamdan iborat bo'lishi kerak.";
        }
        // For example, "1111" has one distinct character, "2345" is part of the ascending row,
        // "8765" is part of the descending row, and "1661" is listed by itself. "9012" appears in
        // neither row and passes.
        if (pin.Distinct().Count() == 1 || "0123456789".Contains(pin) || "9876543210".Contains(pin)
            || pin == "1661")
        {
            return "Juda oson yoki standart PIN (1111, 1234 kabi). Boshqa PIN tanlang.";
        }
        return null;
    }

    public static string Hash(string pin)
    {
        if (!IsValidPin(pin))
        {
            throw new ArgumentException($"PIN {PinLength} ta raqamdan iborat bo'lishi kerak.", nameof(pin));
        }
        // A fresh salt on each call means the same PIN produces a different string every time.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string? pin, string? stored)
    {
        if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(stored))
        {
            return false;
        }
        // The iteration count and hash length come from the stored string, so hashes made with
        // other counts or lengths still verify. A malformed base64 part ends in FormatException
        // and returns false.
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix || !int.TryParse(parts[1], out var iterations) || iterations < 1)
        {
            return false;
        }
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

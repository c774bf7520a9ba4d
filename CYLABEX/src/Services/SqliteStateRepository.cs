/*
 * Keeps the whole application state as one JSON document in a single-row SQLite table, with a
 * revision counter that goes up on every write. It also keeps an archive table for old history
 * records, a sessions table for login tokens, and a rolling backups table. Every method takes the
 * same lock and opens its own short-lived connection, so calls within the process run one at a
 * time. Save, SaveIfRevision and Update all write through SaveCore, which checks the revision,
 * optionally backs up the old JSON and upserts the new state with revision+1. BackupToFile and
 * RestoreFromFile copy whole database files, and restore validates its source first.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using CYLABEX.Models;
using Microsoft.Data.Sqlite;

namespace CYLABEX.Services;

/// <summary>
/// SQLite saqlovchi: hamma ma'lumot bitta SQLite bazasida.
/// WAL rejimi; atomik / parallelga chidamli; Revision oqimi saqlanadi.
/// </summary>
public sealed class SqliteStateRepository
{
    public string DatabasePath => _dbPath;
    /// <summary>
    /// One monitor shared by every method. C# locks are reentrant, so Update, ArchiveOlderThan and
    /// RestoreFromFile can call Load, GetRevision and SaveCore while already holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _dbPath, _connectionString;
    /// <summary>
    /// Used only when writing; reads deserialize with default options.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = false };

    // Local SQLite is not a customer backup. Keep rolling history in the same
    // database so an overwritten/corrupted POS database can be restored at once.
    private const int MaxInternalBackups = 20;

    public SqliteStateRepository(string dbPath)
    {
        _dbPath = dbPath;
        // GetDirectoryName returns an empty string for a bare file name, and CreateDirectory then
        // throws, so dbPath must include a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        // Shared cache lets the many short-lived connections opened by each method share one page
        // cache within the process.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        // The schema is created at construction, so every other method can assume all four tables
        // exist.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            // CHECK(id=1) limits app_state to one row, so the whole state is a single JSON
            // document. IF NOT EXISTS makes this safe to rerun on an existing file. The
            // (kind,time) index serves range queries such as LoadArchivedPayments.
            cmd.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS app_state(
    id INTEGER PRIMARY KEY CHECK(id=1),
    revision INTEGER NOT NULL DEFAULT 0,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS archive(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kind TEXT NOT NULL,
    time TEXT NOT NULL,
    json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_archive_kind_time ON archive(kind, time);
CREATE TABLE IF NOT EXISTS sessions(
    token_hash TEXT PRIMARY KEY,
    user_id INTEGER NOT NULL,
    expires_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS backups(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    created_at TEXT NOT NULL,
    revision INTEGER NOT NULL,
    json TEXT NOT NULL
);
""";
            cmd.ExecuteNonQuery();
        }
    }

    public AppData? Load()
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT revision,json FROM app_state WHERE id=1";
            using var r = cmd.ExecuteReader();
            // Returns null when nothing has been saved yet.
            if (!r.Read()) return null;
            var rev = r.GetInt64(0);
            var data = JsonSerializer.Deserialize<AppData>(r.GetString(1));
            // The revision column is authoritative and replaces any Revision value carried inside
            // the JSON.
            if (data != null) data.Revision = rev;
            return data;
        }
    }

    public long GetRevision()
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT revision FROM app_state WHERE id=1";
            // ExecuteScalar yields null when there is no row, so an empty database reports 0, the
            // same base that SaveCore counts up from.
            return cmd.ExecuteScalar() is long rev ? rev : 0;
        }
    }

    /// <summary>
    /// There is no expected revision, so this overwrites whatever is stored. The result is never
    /// null, because only a revision mismatch makes SaveCore return null.
    /// </summary>
    public AppData Save(AppData data, bool keepBackup = false) => SaveCore(data, keepBackup, null, null)!;

    /// <summary>Revision tekshiruvi bilan saqlaydi; mos kelmasa null qaytaradi.</summary>
    public AppData? SaveIfRevision(AppData data, long expectedRevision, Action<AppData, AppData?>? mergeWithStored = null)
        => SaveCore(data, false, expectedRevision, mergeWithStored);

    /// <summary>Atomik o'zgartirish: mutate true qaytarsa saqlanadi, false qaytarsa null qaytariladi.</summary>
    public AppData? Update(Func<AppData, bool> mutate)
    {
        lock (_gate)
        {
            // Loading inside the held lock stops other in-process callers from changing the row
            // between the read and the save. It throws if no state has ever been saved.
            var data = Load() ?? throw new InvalidOperationException("Bazada ma'lumot yo'q.");
            // The loaded revision is the expected one, so a change made by another process in
            // between makes the save return null. If mutate returns false, nothing is written, but
            // its changes stay on the returned-null object.
            return mutate(data) ? SaveCore(data, false, data.Revision, null) : null;
        }
    }

    /// <summary>
    /// For example, with 7 stored: expectedRevision 7 saves as 8; expectedRevision 6 returns null
    /// and writes nothing.
    /// </summary>
    private AppData? SaveCore(AppData data, bool keepBackup, long? expectedRevision, Action<AppData, AppData?>? mergeWithStored)
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();

            // The read, backup and upsert commit together. Any early return or exception disposes
            // the uncommitted transaction, which rolls it back.
            using var tx = c.BeginTransaction();
            long currentRevision = 0;
            string? stored = null;
            using (var read = c.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText = "SELECT revision,json FROM app_state WHERE id=1";
                using var r = read.ExecuteReader();
                if (r.Read())
                {
                    currentRevision = r.GetInt64(0);
                    stored = r.GetString(1);
                }
            }
            // A missing row leaves currentRevision at 0, so expecting 0 succeeds on an empty
            // database. A null expectation skips the check.
            if (expectedRevision is not null && expectedRevision.Value != currentRevision)
                return null;
            // This runs before any write, so if it throws, the database is left unchanged.
            DataCompatibility.EnsureCanOverwrite(stored);
            // Runs after the revision check. It gets the caller's object and the stored state
            // (null when none), and can change data before it is serialized.
            mergeWithStored?.Invoke(data, stored is null ? null : JsonSerializer.Deserialize<AppData>(stored));

            // The previous JSON is saved together with its old revision, and only when a previous
            // state exists.
            if (keepBackup && stored is not null)
            {
                using var backup = c.CreateCommand();
                backup.Transaction = tx;
                backup.CommandText = "INSERT INTO backups(created_at,revision,json) VALUES($t,$r,$j)";
                backup.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
                backup.Parameters.AddWithValue("$r", currentRevision);
                backup.Parameters.AddWithValue("$j", stored);
                backup.ExecuteNonQuery();

                using var prune = c.CreateCommand();
                prune.Transaction = tx;
                // AUTOINCREMENT ids only grow, so this keeps the newest rows. For example, 21 rows
                // after the insert lose the lowest id, leaving 20.
                prune.CommandText = "DELETE FROM backups WHERE id NOT IN (SELECT id FROM backups ORDER BY id DESC LIMIT $keep)";
                prune.Parameters.AddWithValue("$keep", MaxInternalBackups);
                prune.ExecuteNonQuery();
            }

            // The new revision comes from the stored value, not from the incoming data.Revision.
            // With 7 stored, the result is always 8.
            data.Revision = currentRevision + 1;
            var dataJson = JsonSerializer.Serialize(data, _json);
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // The upsert creates the single row on the first save and updates it afterwards.
            cmd.CommandText = """
INSERT INTO app_state(id,revision,json,updated_at) VALUES(1,$r,$j,$t)
ON CONFLICT(id) DO UPDATE SET revision=$r,json=$j,updated_at=$t;
""";
            cmd.Parameters.AddWithValue("$r", data.Revision);
            cmd.Parameters.AddWithValue("$j", dataJson);
            cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
            return data;
        }
    }

    // Fractional seconds keep chronological order as text.
    private static string ArchiveTime(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Eski tarix yozuvlarini asosiy holatdan SQLite arxiviga ko'chiradi, shunda
    /// har bir saqlashda butun JSON shishib ketmaydi. Bekor qilinmagan Nasiya
    /// to'lovlari, ochiq smenadagi to'lovlar va joriy smena kassa harakatlari
    /// asosiy holatda qoladi. Qaytaradi: ko'chirilgan yozuvlar soni.
    /// </summary>
    public int ArchiveOlderThan(DateTime cutoff)
    {
        lock (_gate)
        {
            // No state means nothing to archive.
            var data = Load();
            if (data is null) return 0;
            var moved = new List<(string Kind, DateTime Time, string Json)>();
            // The same predicate selects the entries to serialize and the entries to remove, so
            // what is archived matches exactly what leaves the list.
            void Cut<T>(List<T> list, string kind, Func<T, DateTime> time, Func<T, bool>? keep = null)
            {
                foreach (var x in list.Where(x => time(x) < cutoff && (keep is null || !keep(x))))
                    moved.Add((kind, time(x), JsonSerializer.Serialize(x, _json)));
                list.RemoveAll(x => time(x) < cutoff && (keep is null || !keep(x)));
            }
            // && binds tighter than ||. Kept are uncancelled Nasiya payments, plus any payment
            // made since the open shift started. A cancelled Nasiya payment older than the cutoff
            // is therefore archived.
            Cut(data.Payments, "payment", x => x.Time, x => x.Type == "Nasiya" && !x.Cancelled || data.Shift.IsOpen && x.Time >= data.Shift.OpenedAt);
            Cut(data.AuditLog, "audit", x => x.Time);
            Cut(data.StockMovements, "stock", x => x.Time);
            Cut(data.IngredientStockMovements, "ingredient", x => x.Time);
            Cut(data.CancelledOrders, "cancelled", x => x.Time);
            // Cash movements of the currently open shift stay; those of closed shifts are
            // archived.
            Cut(data.CashMovements, "cash", x => x.Time, x => data.Shift.IsOpen && x.ShiftNumber == data.Shift.Number);
            // Nothing moved means no write and an unchanged revision.
            if (moved.Count == 0) return 0;

            using var c = new SqliteConnection(_connectionString);
            c.Open();
            // The archive inserts and the state rewrite commit together, so no record is lost or
            // duplicated if a step fails.
            using var tx = c.BeginTransaction();
            using (var chk = c.CreateCommand())
            {
                chk.Transaction = tx;
                chk.CommandText = "SELECT json FROM app_state WHERE id=1";
                // The stored JSON is checked again before it is overwritten. There is no revision
                // comparison here.
                DataCompatibility.EnsureCanOverwrite(chk.ExecuteScalar() as string);
            }
            foreach (var m in moved)
            {
                using var ins = c.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO archive(kind,time,json) VALUES($k,$t,$j)";
                ins.Parameters.AddWithValue("$k", m.Kind);
                // Fixed-width text, so string order equals time order. DateTime.Kind is not
                // stored, and times are compared exactly as written.
                ins.Parameters.AddWithValue("$t", ArchiveTime(m.Time));
                ins.Parameters.AddWithValue("$j", m.Json);
                ins.ExecuteNonQuery();
            }
            // Bumping the loaded revision makes any SaveIfRevision still holding the old value
            // fail.
            data.Revision++;
            using (var upd = c.CreateCommand())
            {
                upd.Transaction = tx;
                upd.CommandText = "UPDATE app_state SET revision=$r, json=$j, updated_at=$u WHERE id=1";
                upd.Parameters.AddWithValue("$r", data.Revision);
                upd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(data, _json));
                upd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
                upd.ExecuteNonQuery();
            }
            tx.Commit();
            return moved.Count;
        }
    }

    /// <summary>Arxivdan [from, to) oralig'idagi to'lovlar (oylik hisobot arxiv qo'shimchasi uchun).</summary>
    public List<PaymentRecord> LoadArchivedPayments(DateTime from, DateTime to)
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            // The range is half-open, [from, to). Both bounds use the ArchiveTime format, so text
            // comparison matches the stored times.
            cmd.CommandText = "SELECT json FROM archive WHERE kind='payment' AND time >= $f AND time < $t ORDER BY time";
            cmd.Parameters.AddWithValue("$f", ArchiveTime(from));
            cmd.Parameters.AddWithValue("$t", ArchiveTime(to));
            using var r = cmd.ExecuteReader();
            var list = new List<PaymentRecord>();
            while (r.Read())
            {
                var p = JsonSerializer.Deserialize<PaymentRecord>(r.GetString(0));
                // Rows whose JSON deserializes to null are skipped.
                if (p is not null) list.Add(p);
            }
            return list;
        }
    }

    // --- Persistent login sessions (restart xodimni logout qilmaydi) ---

    public void SaveSession(string tokenHash, int userId, DateTime expiresUtc)
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            // Saving the same hash again replaces its user and expiry.
            cmd.CommandText = "INSERT OR REPLACE INTO sessions(token_hash,user_id,expires_utc) VALUES($h,$u,$e)";
            cmd.Parameters.AddWithValue("$h", tokenHash);
            cmd.Parameters.AddWithValue("$u", userId);
            // Round-trip UTC text always ends in Z and has a fixed width, so PruneSessions can
            // compare expiries as strings.
            cmd.Parameters.AddWithValue("$e", expiresUtc.ToUniversalTime().ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Token'ga mos seansni qaytaradi; topilmasa null qaytaradi.</summary>
    public (int UserId, DateTime ExpiresUtc)? LoadSession(string tokenHash)
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT user_id,expires_utc FROM sessions WHERE token_hash=$h";
            cmd.Parameters.AddWithValue("$h", tokenHash);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // Expired sessions are still returned; comparing ExpiresUtc with the current time is
            // left to the caller.
            var expires = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
            return (r.GetInt32(0), expires);
        }
    }

    public void DeleteSession(string tokenHash) => Exec("DELETE FROM sessions WHERE token_hash=$p", tokenHash);

    /// <summary>
    /// Deletes rows whose expiry text is at or before now, using the same format that SaveSession
    /// writes.
    /// </summary>
    public void PruneSessions(DateTime nowUtc) => Exec("DELETE FROM sessions WHERE expires_utc <= $p", nowUtc.ToUniversalTime().ToString("O"));

    /// <summary>
    /// Runs one statement whose single parameter is always bound as $p.
    /// </summary>
    private void Exec(string sql, object parameter)
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$p", parameter);
            cmd.ExecuteNonQuery();
        }
    }

    public string CheckIntegrity()
    {
        lock (_gate)
        {
            using var c = new SqliteConnection(_connectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            // quick_check returns "ok" when it finds no problems. ExecuteScalar returns only the
            // first row of any problem list.
            return Convert.ToString(cmd.ExecuteScalar()) ?? "unknown";
        }
    }

    /// <summary>
    /// Tiklash (restore) manba faylini ishlatishdan oldin: u mavjud, SQLite tekshiruvidan
    /// o'tadi va unda CYLABEX'ning app_state jadvali borligini tekshiradi.
    /// </summary>
    private static void ValidateBackupFile(string sourcePath)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Backup fayli topilmadi.", sourcePath);
        // Read-only mode keeps the probe from creating or changing the source file.
        using var probe = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        probe.Open();
        using var check = probe.CreateCommand();
        check.CommandText = "PRAGMA quick_check;";
        var integrity = Convert.ToString(check.ExecuteScalar()) ?? "unknown";
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Backup SQLite tekshiruvidan o'tmadi: " + integrity);
        using var sig = probe.CreateCommand();
        sig.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_state';";
        // Requires exactly one table named app_state.
        if (Convert.ToInt32(sig.ExecuteScalar()) != 1)
            throw new InvalidDataException("Bu CYLABEX backup bazasi emas (app_state topilmadi).");
    }

    public void BackupToFile(string destinationPath)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var src = new SqliteConnection(_connectionString);
            src.Open();
            using var dst = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = destinationPath,
                Mode = SqliteOpenMode.ReadWriteCreate
            }.ToString());
            dst.Open();
            // SQLite's online backup copies every page. Because the lock is held, no in-process
            // write happens while it runs.
            src.BackupDatabase(dst);
        }
    }

    public AppData RestoreFromFile(string sourcePath)
    {
        lock (_gate)
        {
            // Fayl xatoligi ma'lumotni o'chirishdan oldin rad etiladi.
            ValidateBackupFile(sourcePath);
            // Tiklangan faylning revision'i hozirgidan past bo'lsa ham, yangi revision
            // hozirgisidan katta bo'ladi.
            var currentRevision = GetRevision();
            using (var src = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = sourcePath,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString()))
            {
                src.Open();
                using var dst = new SqliteConnection(_connectionString);
                dst.Open();
                // Overwrites the entire live database, including sessions, archive and backups,
                // with the source file's contents.
                src.BackupDatabase(dst);
                using var cmd = dst.CreateCommand();
                // For example, current 50 and restored 12 gives MAX(12,50)+1 = 51, so holders of
                // revision 50 see a conflict. If the file has no app_state row, nothing is updated
                // and the Load below throws.
                cmd.CommandText = "UPDATE app_state SET revision = MAX(revision, $before) + 1 WHERE id=1";
                cmd.Parameters.AddWithValue("$before", currentRevision);
                cmd.ExecuteNonQuery();
            }
            return Load() ?? throw new InvalidOperationException("Backup tiklandi, lekin ma'lumot o'qilmadi.");
        }
    }

    public AppData ImportJson(string json)
    {
        // A JSON "null" becomes an empty AppData. Saving with keepBackup puts the state that is
        // being replaced into the backups table, and the revision continues from the stored one.
        var data = JsonSerializer.Deserialize<AppData>(json) ?? new AppData();
        return Save(data, keepBackup: true);
    }
}

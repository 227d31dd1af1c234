/*
 * Provides a key-value-only app data store backed by one SQLite file that opens lazily.
 * BeginInitialize starts InitializeAsync once on the thread pool. GetKeyValue blocks on that task,
 * then hands out one cached store per namespace, and every store shares the single async
 * connection. Initialization creates the __kv table, copies rows from a legacy app-storage.db
 * found under the app data root, and only then publishes the connection, so IsInitialized turns
 * true after the migration attempt ends. RegisterTable and GetStore throw on every call.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BrinoRex.Core.Storage;
using BrinoRex.Core.Sync;
using SQLite;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// SQLite-backed <see cref="IAppDataStore"/> implementation used as a fallback for
/// host applications that do not provide their own <see cref="IAppDataStore"/>.
/// Only key-value storage is supported; typed stores throw <see cref="NotSupportedException"/>.
/// </summary>
internal sealed class IdentitySqliteAppDataStore : IAppDataStore
{
    /// <summary>
    /// Only the CREATE TABLE statement uses this constant; the migration SQL and the key-value
    /// store spell __kv literally, so renaming the table means changing all of them together.
    /// </summary>
    private const string KvTable = "__kv";
    private readonly string _dbPath;
    /// <summary>
    /// Directory searched for the legacy app-storage.db during initialization; it is separate from
    /// the database location and is not used after migration.
    /// </summary>
    private readonly string _appDataRoot;

    /// <summary>
    /// Null until InitializeAsync has finished, migration included, so it also serves as the
    /// initialized flag; DisposeAsync sets it back to null.
    /// </summary>
    private SQLiteAsyncConnection? _connection;
    /// <summary>
    /// Set by BeginInitialize and then reused through ??=, so later calls get the same task;
    /// EnsureInitialized waits on it.
    /// </summary>
    private Task? _initTask;
    /// <summary>
    /// Serializes InitializeAsync: a caller that arrives while another is initializing waits here,
    /// then sees the published connection and returns.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// One store per namespace, so repeated GetKeyValue calls with the same ns return the same
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, IdentitySqliteKeyValueStore> _kvStores = new();

    public IdentitySqliteAppDataStore(string dbPath, string appDataRoot)
    {
        // Null, empty and whitespace-only paths are all rejected here, before any file work.
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
        _dbPath = dbPath;
        _appDataRoot = appDataRoot;
    }

    public bool IsInitialized => _connection is not null;

    // -------------------------------------------------------------------------
    // IAppDataStore
    // -------------------------------------------------------------------------

    public void RegisterTable<T>(string ns, TableOptions? options = null)
        where T : class, ISyncableEntity, new()
    {
        throw new NotSupportedException(
            $"{nameof(IdentitySqliteAppDataStore)} only supports key-value storage.");
    }

    public ISyncableStore<T> GetStore<T>() where T : class, ISyncableEntity, new()
    {
        throw new NotSupportedException(
            $"{nameof(IdentitySqliteAppDataStore)} only supports key-value storage.");
    }

    public async Task InitializeAsync()
    {
        // Fast path that skips the lock once the connection exists.
        if (IsInitialized)
        {
            return;
        }

        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished initializing
            // while this one waited.
            if (IsInitialized)
            {
                return;
            }

            SQLitePclRuntime.EnsureInitialized();

            // A bare file name such as "app.db" gives an empty directory, so no folder is created
            // and the file opens relative to the current directory.
            var dir = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Stores DateTime values as ticks, the same setting the legacy connection is opened
            // with.
            var conn = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);

            // Only create the kv table. No typed tables.
            await conn.ExecuteAsync($@"
                CREATE TABLE IF NOT EXISTS {KvTable} (
                    ns    TEXT NOT NULL,
                    key   TEXT NOT NULL,
                    value TEXT,
                    PRIMARY KEY (ns, key)
                )").ConfigureAwait(false);

            // Runs before the connection is published, so no key-value store can read __kv until
            // legacy rows are copied; the migration catches its own errors and never stops
            // initialization.
            await MigrateLegacyAppStorageAsync(conn, _appDataRoot).ConfigureAwait(false);

            _connection = conn;
        }
        finally
        {
            // Released in finally so that if an attempt throws, a later call can try again instead
            // of waiting forever.
            _initLock.Release();
        }
    }

    public Task BeginInitialize()
    {
        // Task.Run moves the file and SQLite work off the caller's thread; callers that ignore the
        // returned task still get it awaited later through EnsureInitialized.
        return _initTask ??= Task.Run(InitializeAsync);
    }

    private void EnsureInitialized()
    {
        // Reads the field once, then blocks until initialization ends. If BeginInitialize was
        // never called this does nothing, and a faulted task rethrows its exception here on every
        // call.
        var initTask = _initTask;
        initTask?.GetAwaiter().GetResult();
    }

    public IKeyValueStore GetKeyValue(string ns)
    {
        EnsureInitialized();

        // Reached when neither BeginInitialize nor InitializeAsync has run, or after DisposeAsync.
        if (_connection is null)
        {
            throw new InvalidOperationException(
                $"Call {nameof(InitializeAsync)}() before {nameof(GetKeyValue)}().");
        }

        // The factory receives the namespace, for example "identity", and the new store scopes all
        // of its SQL to that value.
        return _kvStores.GetOrAdd(ns, n => new IdentitySqliteKeyValueStore(_connection, n));
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            // Clearing the field afterwards makes IsInitialized false again.
            await _connection.CloseAsync().ConfigureAwait(false);
            _connection = null;
        }
    }

    // -------------------------------------------------------------------------
    // Legacy migration
    // -------------------------------------------------------------------------

    /// <summary>
    /// Migrates data from legacy app-storage.db (pre-v1.6.0) into the unified kv store.
    ///
    /// Legacy data comes from two tables:
    ///   - preferences     (key-value pairs, read by ns="core")
    ///   - identity_storage (key-value pairs, read by ns="identity")
    ///
    /// INSERT OR IGNORE ensures we don't overwrite anything already in __kv.
    /// </summary>
    private static async Task MigrateLegacyAppStorageAsync(
        SQLiteAsyncConnection db,
        string appDataRoot)
    {
        // For example, an app data root of C:\Data gives C:\Data\app-storage.db.
        var legacyPath = Path.Combine(appDataRoot, "app-storage.db");
        if (!File.Exists(legacyPath))
        {
            return;
        }

        try
        {
            // Opened read-only, so the legacy rows are never changed; the file is only renamed
            // afterwards.
            using var legacyDb = new SQLiteConnection(
                legacyPath, SQLiteOpenFlags.ReadOnly, storeDateTimeAsTicks: true);

            // Migrate from preferences (legacy "core" namespace)
            if (TableExists(legacyDb, "preferences"))
            {
                var rows = legacyDb.Query<LegacyKv>("SELECT key, value FROM preferences");
                foreach (var row in rows)
                {
                    // The key column of __kv is NOT NULL, so legacy rows without a key are
                    // skipped.
                    if (row.Key is null) continue;
                    // Rows go to ns "core"; a key that already exists under core keeps its current
                    // value, and repeated runs add nothing new.
                    await db.ExecuteAsync(
                        "INSERT OR IGNORE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                        "core", row.Key, row.Value).ConfigureAwait(false);
                }
            }

            // Migrate from identity_storage (legacy "identity" namespace)
            if (TableExists(legacyDb, "identity_storage"))
            {
                var rows = legacyDb.Query<LegacyKv>("SELECT key, value FROM identity_storage");
                foreach (var row in rows)
                {
                    if (row.Key is null) continue;
                    await db.ExecuteAsync(
                        "INSERT OR IGNORE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                        "identity", row.Key, row.Value).ConfigureAwait(false);
                }
            }

            // Release the file handle so the legacy file can be renamed.
            legacyDb.Close();

            // Renaming makes the File.Exists check above fail on the next start, so migration is
            // skipped. If a .migrated file already exists, the legacy file stays where it is and
            // is read again next time, where the ignored inserts change nothing.
            var migrated = legacyPath + ".migrated";
            if (!File.Exists(migrated))
            {
                File.Move(legacyPath, migrated);
            }
        }
        catch
        {
            // Migration is best-effort — don't crash the app if it fails.
        }
    }

    /// <summary>
    /// Checking sqlite_master lets a legacy file that has only one of the two tables migrate that
    /// table, instead of a failed query aborting the whole migration.
    /// </summary>
    private static bool TableExists(SQLiteConnection db, string tableName) =>
        db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", tableName) > 0;

    /// <summary>
    /// Row shape for the legacy SELECTs; the Column attributes bind the lowercase key and value
    /// columns.
    /// </summary>
    private sealed class LegacyKv
    {
        [Column("key")]   public string? Key   { get; set; }
        [Column("value")] public string? Value { get; set; }
    }
}

/*
 * Persists string-keyed values in one SQLite table. Strings are stored as raw text and other types
 * as JSON. Setting null deletes the key, and every read that finds nothing or cannot deserialize
 * returns default. All database calls run under a single lock, and the async signatures always
 * complete synchronously.
 */
using System.Text.Json;
using SQLite;

namespace BrinoRex.Identity.Storage;

[Obsolete("Use UnifiedIdentityStorage with IUserDataStore instead. This class will be removed in a future version.")]
public sealed class SqliteIdentityStorage : IIdentityStorage, IDisposable
{
    private readonly SQLiteConnection _db;
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive property names let stored JSON bind to T even when the casing of its
    /// property names differs from T's.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public SqliteIdentityStorage(string databasePath)
    {
        var directory = Path.GetDirectoryName(databasePath);
        // A bare file name such as "id.db" has no directory part, so nothing is created and the
        // path stays relative.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        _db = new SQLiteConnection(databasePath,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
        _db.EnableWriteAheadLogging();
        // Makes sure the identity_storage table exists before any Find, InsertOrReplace or Delete
        // runs.
        _db.CreateTable<StorageEntry>();
    }

    public ValueTask<T?> GetAsync<T>(string key)
    {
        lock (_lock)
        {
            var entry = _db.Find<StorageEntry>(key);
            // A missing row and a row whose value is null both read as default(T).
            if (entry?.Value == null)
                return ValueTask.FromResult(default(T));

            // Strings skip JSON on both read and write, so abc is stored as abc rather than "abc"
            // and round-trips verbatim.
            if (typeof(T) == typeof(string))
                return ValueTask.FromResult((T)(object)entry.Value);

            try
            {
                return ValueTask.FromResult(JsonSerializer.Deserialize<T>(entry.Value, JsonOptions));
            }
            catch
            {
                // Any deserialization failure is swallowed, so text that is not valid JSON for T
                // reads the same as a missing key.
                return ValueTask.FromResult(default(T));
            }
        }
    }

    public ValueTask SetAsync<T>(string key, T value)
    {
        // Null is never stored, so a later GetAsync for this key returns default.
        if (value == null)
            return RemoveAsync(key);

        string json;
        if (typeof(T) == typeof(string))
        {
            json = (string)(object)value;
        }
        else
        {
            json = JsonSerializer.Serialize(value, JsonOptions);
        }

        // Serialization happens outside the lock. Only the write is serialized, and
        // InsertOrReplace overwrites any existing row with the same key.
        lock (_lock)
        {
            _db.InsertOrReplace(new StorageEntry { Key = key, Value = json });
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask RemoveAsync(string key)
    {
        lock (_lock)
        {
            _db.Delete<StorageEntry>(key);
        }

        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        _db.Dispose();
    }

    /// <summary>
    /// Each row holds one key (the primary key) and its text value.
    /// </summary>
    [Table("identity_storage")]
    private class StorageEntry
    {
        [PrimaryKey, Column("key")]
        public string Key { get; set; } = null!;

        [Column("value")]
        public string? Value { get; set; }
    }
}

/*
 * Stores string-keyed preferences in a SQLite table and keeps an in-memory dictionary copy of it.
 * Reads are served from the dictionary, while writes update both the dictionary and the table.
 * SetUserId chooses a scope by prefixing keys with the user id, or no prefix for a null or empty
 * id, then reloads the cache and raises ScopeChanged. The typed overloads convert values to and
 * from text, and a read falls back to the caller's default when the key is missing or its text
 * does not parse.
 */
using System.Globalization;
using BrinoRex.Core;
using SQLite;

namespace BrinoRex.Identity.Storage;

[Obsolete("Use UnifiedUserPreferences with IUserDataStore instead. This class will be removed in a future version.")]
public sealed class SqliteUserPreferences : IUserPreferences, IDisposable
{
    private readonly SQLiteConnection _db;
    private readonly object _lock = new();
    private string? _userPrefix;
    /// <summary>
    /// Holds every row of the table under its stored, already-prefixed key. LoadCache replaces it
    /// wholesale.
    /// </summary>
    private Dictionary<string, string> _cache = new();

    public event Action? ScopeChanged;

    public SqliteUserPreferences(string databasePath)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        _db = new SQLiteConnection(databasePath,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
        _db.EnableWriteAheadLogging();
        _db.CreateTable<PreferenceEntry>();

        LoadCache();
    }

    public void SetUserId(string? userId)
    {
        lock (_lock)
        {
            // For example, userId "42" gives the prefix "user:42:", so the key "theme" is stored
            // as "user:42:theme".
            _userPrefix = string.IsNullOrEmpty(userId) ? null : $"user:{userId}:";
            LoadCache();
        }
        // Raised after the lock is released and the cache is reloaded, so handlers that read
        // preferences see the new scope.
        ScopeChanged?.Invoke();
    }

    private string ScopedKey(string key) =>
        _userPrefix is null ? key : _userPrefix + key;

    private void LoadCache()
    {
        // Loads rows of every scope. Keys under another user's prefix stay in memory, but they
        // cannot be reached through ScopedKey.
        var entries = _db.Table<PreferenceEntry>().ToList();
        _cache = entries.ToDictionary(e => e.Key, e => e.Value);
    }

    private string? GetRaw(string key)
    {
        lock (_lock)
        {
            return _cache.TryGetValue(ScopedKey(key), out var value) ? value : null;
        }
    }

    private void SetRaw(string key, string value)
    {
        var scoped = ScopedKey(key);

        lock (_lock)
        {
            _cache[scoped] = value;
            // The cache and the table change under the same lock. InsertOrReplace overwrites any
            // earlier value for the scoped key.
            _db.InsertOrReplace(new PreferenceEntry { Key = scoped, Value = value });
        }
    }

    public string? Get(string key, string? defaultValue) =>
        GetRaw(key) ?? defaultValue;

    public void Set(string key, string value) =>
        SetRaw(key, value);

    public bool Get(string key, bool defaultValue)
    {
        var raw = GetRaw(key);
        // bool.TryParse ignores case, so "true" and "True" both parse. Any other text yields the
        // default.
        return raw is not null && bool.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// Stored as "true" or "false".
    /// </summary>
    public void Set(string key, bool value) =>
        SetRaw(key, value.ToString().ToLowerInvariant());

    public double Get(string key, double defaultValue)
    {
        var raw = GetRaw(key);
        // Invariant culture matches the double Set, so "1.5" round-trips. NumberStyles.Any also
        // accepts thousands separators and currency symbols.
        return raw is not null && double.TryParse(raw, NumberStyles.Any,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue;
    }

    public void Set(string key, double value) =>
        SetRaw(key, value.ToString(CultureInfo.InvariantCulture));

    public int Get(string key, int defaultValue)
    {
        var raw = GetRaw(key);
        // Parses with the current culture, the same culture the int Set uses to write.
        return raw is not null && int.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    public void Set(string key, int value) =>
        SetRaw(key, value.ToString());

    public void Dispose()
    {
        _db.Dispose();
    }

    [Table("preferences")]
    private class PreferenceEntry
    {
        [PrimaryKey, Column("key")]
        public string Key { get; set; } = null!;

        [Column("value")]
        public string? Value { get; set; }
    }
}

/*
 * Reads and writes the rows of one namespace in the shared __kv table, whose primary key is (ns,
 * key). The sync methods borrow the connection behind the async wrapper and hold its lock for each
 * statement, while the async methods go through the SQLiteAsyncConnection directly. The typed Get
 * and Set methods add JSON on top of the string methods: strings are stored and returned raw,
 * other values are serialized, a null value deletes the key, and unreadable JSON is returned as
 * default.
 */
using System.Text.Json;
using BrinoRex.Core.Storage;
using SQLite;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// SQLite-backed namespaced key-value store used by <see cref="IdentitySqliteAppDataStore"/>.
/// </summary>
internal sealed class IdentitySqliteKeyValueStore : IKeyValueStore
{
    /// <summary>
    /// Case-insensitive binding lets JSON whose property names differ only in case still
    /// deserialize; serialization keeps the default property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly SQLiteAsyncConnection _db;
    /// <summary>
    /// Fixed for the life of the store and passed into every WHERE clause and INSERT.
    /// </summary>
    private readonly string _ns;

    public IdentitySqliteKeyValueStore(SQLiteAsyncConnection db, string ns)
    {
        _db = db;
        _ns = ns;
    }

    // -------------------------------------------------------------------------
    // Sync API
    // -------------------------------------------------------------------------

    [TableAttribute("__kv")]
    private sealed class KvEntry
    {
        /// <summary>
        /// Properties map to the lowercase columns of __kv, so rows from SELECT * bind to this
        /// type.
        /// </summary>
        [Column("ns")]
        public string Ns { get; set; } = null!;
        [Column("key")]
        public string Key { get; set; } = null!;
        [Column("value")]
        public string? Value { get; set; }
    }

    private TResult WithConnection<TResult>(Func<SQLiteConnectionWithLock, TResult> action)
    {
        // GetConnection exposes the connection wrapped by the async API; holding its Lock keeps
        // these synchronous statements from running at the same time as async work on that
        // connection.
        var connection = _db.GetConnection();
        using (connection.Lock())
        {
            return action(connection);
        }
    }

    public string? Get(string key)
    {
        return WithConnection(connection =>
        {
            var row = connection.Query<KvEntry>(
                "SELECT * FROM __kv WHERE ns = ? AND key = ?", _ns, key).FirstOrDefault();
            // Both a missing row and a row whose value is NULL produce null.
            return row?.Value;
        });
    }

    public T? Get<T>(string key)
    {
        var json = Get(key);
        if (json is null)
        {
            return default;
        }

        // If T is string, return the raw JSON (stored as-is by Set<string>)
        if (typeof(T) == typeof(string))
        {
            // Strings come back exactly as stored, without JSON decoding. For example,
            // Set<string>("k", "abc") stores abc and Get<string> returns abc, text that
            // Deserialize would reject.
            return (T)(object)json;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            // Malformed JSON or a type mismatch returns default, which callers cannot tell apart
            // from a missing key.
            return default;
        }
    }

    public void Set(string key, string? value)
    {
        // INSERT OR REPLACE overwrites the existing (ns, key) row, and a null value keeps a row
        // whose value is NULL.
        WithConnection(connection =>
            connection.Execute(
                "INSERT OR REPLACE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                _ns, key, value));
    }

    public void Set<T>(string key, T? value)
    {
        // Unlike Set(string, string?), a null here deletes the row instead of storing NULL.
        if (value is null)
        {
            Remove(key);
            return;
        }

        // If T is string, store the raw JSON string directly
        var json = value is string s ? s : JsonSerializer.Serialize(value, JsonOptions);
        // For example, 42 is stored as 42, and an object is stored as JSON that uses its C#
        // property names.
        Set(key, json);
    }

    public void Remove(string key)
    {
        WithConnection(connection =>
            connection.Execute("DELETE FROM __kv WHERE ns = ? AND key = ?", _ns, key));
    }

    public IReadOnlyList<string> GetKeys()
    {
        return WithConnection(connection =>
        {
            var rows = connection.Query<KvEntry>("SELECT * FROM __kv WHERE ns = ?", _ns);
            // Keys come back in whatever order SQLite returns them, because the query has no ORDER
            // BY.
            return rows.Select(x => x.Key).ToList().AsReadOnly();
        });
    }

    // -------------------------------------------------------------------------
    // Async API
    // -------------------------------------------------------------------------

    public async Task<string?> GetAsync(string key)
    {
        // Same query as Get, but it runs through the async connection instead of under the
        // WithConnection lock.
        var rows = await _db.QueryAsync<KvEntry>(
            "SELECT * FROM __kv WHERE ns = ? AND key = ?", _ns, key);
        return rows.FirstOrDefault()?.Value;
    }

    public async Task<T?> GetAsync<T>(string key)
    {
        var json = await GetAsync(key).ConfigureAwait(false);
        if (json is null)
        {
            return default;
        }

        // Same raw passthrough for strings as Get<T>.
        if (typeof(T) == typeof(string))
        {
            return (T)(object)json;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    public Task SetAsync(string key, string? value)
    {
        return _db.ExecuteAsync(
            "INSERT OR REPLACE INTO __kv (ns, key, value) VALUES (?, ?, ?)", _ns, key, value);
    }

    public Task SetAsync<T>(string key, T? value)
    {
        if (value is null)
        {
            // Mirrors Set<T>: a null value deletes the key.
            return RemoveAsync(key);
        }

        var json = value is string s ? s : JsonSerializer.Serialize(value, JsonOptions);
        return SetAsync(key, json);
    }

    public Task RemoveAsync(string key)
    {
        // Deleting a key that is not there affects no rows and does not throw.
        return _db.ExecuteAsync("DELETE FROM __kv WHERE ns = ? AND key = ?", _ns, key);
    }
}

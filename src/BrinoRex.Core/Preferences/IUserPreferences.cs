namespace BrinoRex.Core;

/// <summary>
/// Typed key-value user preferences, scoped to the current user set with <see cref="SetUserId"/>.
/// </summary>
public interface IUserPreferences
{
    /// <summary>Raised when the user scope changes.</summary>
    event Action? ScopeChanged;

    /// <summary>Scopes later reads and writes to <paramref name="userId"/> (null or empty: no user).</summary>
    void SetUserId(string? userId);

    string Get(string key, string defaultValue);
    void Set(string key, string value);
    bool Get(string key, bool defaultValue);
    void Set(string key, bool value);
    int Get(string key, int defaultValue);
    void Set(string key, int value);
    double Get(string key, double defaultValue);
    void Set(string key, double value);
}

/// <summary>
/// Asynchronous typed key-value user preferences.
/// </summary>
public interface IAsyncUserPreferences
{
    ValueTask<string> GetAsync(string key, string defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, string value, CancellationToken ct = default);
    ValueTask<bool> GetAsync(string key, bool defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, bool value, CancellationToken ct = default);
    ValueTask<int> GetAsync(string key, int defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, int value, CancellationToken ct = default);
    ValueTask<double> GetAsync(string key, double defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, double value, CancellationToken ct = default);
}

/// <summary>
/// Tells listeners which preference key changed.
/// </summary>
public interface IUserPreferencesChangeNotifier
{
    /// <summary>Raised with the key of a preference that changed.</summary>
    event Action<string>? PreferenceChanged;
}

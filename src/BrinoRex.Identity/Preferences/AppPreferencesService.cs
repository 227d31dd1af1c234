/*
 * Keeps app-wide preference records in memory, at most one per normalized scope path, and resolves
 * the effective values at a path by merging the records along its ancestor chain, root first, over
 * the option defaults. An update writes into the record for one path, clears the cached result,
 * re-resolves and then raises AppPreferencesChanged. GetAppField reads from a cached resolution of
 * the configured ScopePath and fills it on first use.
 */
namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Built-in implementation of <see cref="IAppPreferencesService"/>.
/// Stores preferences in memory keyed by scope path using the '__app__' userId.
/// </summary>
public class AppPreferencesService : IAppPreferencesService
{
    /// <summary>
    /// Keyed by normalized scope path; a record is created the first time an update targets its
    /// path.
    /// </summary>
    private readonly Dictionary<string, UserPreferences> _storage = new();
    private readonly PreferencesOptions _options;
    /// <summary>
    /// Resolution of the configured ScopePath only; null makes GetAppField resolve again.
    /// </summary>
    private ResolvedPreferences? _cachedPreferences;

    /// <inheritdoc />
    public event Action? AppPreferencesChanged;

    /// <summary>
    /// Initializes a new instance of <see cref="AppPreferencesService"/>.
    /// </summary>
    public AppPreferencesService(PreferencesOptions options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public Task<ResolvedPreferences> GetAppPreferencesAsync(string? scopePath = null)
    {
        // A null path falls back to the options ScopePath, and normalizing makes inputs such as
        // "DevTools/" and "/devtools" hit the same key.
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        var ancestors = PreferencesResolver.GetAncestorPaths(scopePath);
        var records = new List<UserPreferences>();

        // GetAncestorPaths returns target first, e.g. ["/devtools/ide", "/devtools", "/"];
        // reversing hands Merge the root first so deeper records win, and paths with no record are
        // skipped.
        foreach (var ancestor in ancestors.AsEnumerable().Reverse())
        {
            if (_storage.TryGetValue(ancestor, out var prefs))
            {
                records.Add(prefs);
            }
        }

        var merged = PreferencesResolver.Merge(records, _options);
        merged.UserId = "__app__";
        merged.ScopePath = scopePath;
        // Only the configured path is cached because GetAppField takes no path argument.
        if (scopePath == PreferencesResolver.NormalizePath(_options.ScopePath))
        {
            _cachedPreferences = merged;
        }

        return Task.FromResult(merged);
    }

    /// <inheritdoc />
    public async Task UpdateAppPreferencesAsync(PreferencesUpdate update, string? scopePath = null)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        if (!_storage.TryGetValue(scopePath, out var record))
        {
            record = new UserPreferences
            {
                UserId = "__app__",
                ScopePath = scopePath,
            };
            _storage[scopePath] = record;
        }

        // A null in the update leaves the stored value as it is, so updates cannot clear a field
        // back to inheriting.
        if (update.ThemePreference != null)
        {
            record.ThemePreference = update.ThemePreference;
        }

        if (update.PreferredLanguage != null)
        {
            record.PreferredLanguage = update.PreferredLanguage;
        }

        if (update.CustomFields != null)
        {
            // Custom fields merge per key; a null value is stored under its key rather than
            // removing it.
            foreach (var (key, value) in update.CustomFields)
            {
                record.CustomFields[key] = value;
            }
        }

        record.UpdatedAt = DateTime.UtcNow;
        _cachedPreferences = null;

        // Re-resolving refills the cache only when scopePath is the configured path; otherwise it
        // stays null until GetAppField resolves again.
        await GetAppPreferencesAsync(scopePath);
        AppPreferencesChanged?.Invoke();
    }

    /// <inheritdoc />
    public T GetAppField<T>(string field, T defaultValue)
    {
        if (_cachedPreferences == null)
        {
            _cachedPreferences = GetAppPreferencesAsync().GetAwaiter().GetResult();
        }

        if (field == "themePreference" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.ThemePreference;
        }

        if (field == "preferredLanguage" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.PreferredLanguage;
        }

        // The type test is exact on the boxed value, so a stored int requested as long returns
        // defaultValue.
        if (_cachedPreferences.CustomFields.TryGetValue(field, out var customValue) && customValue is T typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }

    /// <inheritdoc />
    public async Task UpdateAppFieldAsync(string field, object? value)
    {
        var update = new PreferencesUpdate();
        // The two built-in names go to typed properties via ToString; any other name becomes one
        // custom field, written at the configured scope path.
        switch (field)
        {
            case "themePreference":
                update.ThemePreference = value?.ToString();
                break;
            case "preferredLanguage":
                update.PreferredLanguage = value?.ToString();
                break;
            default:
                update.CustomFields = new() { [field] = value };
                break;
        }

        await UpdateAppPreferencesAsync(update);
    }
}

/*
 * Stores preference records in memory per user and per normalized scope path, and resolves a
 * user's effective values at a path by merging records from root to that path over the option
 * defaults. Every read and write acts on the user from ICurrentUser; when nobody is authenticated,
 * reads return defaults or null and writes do nothing. The cached resolution of the configured
 * path is dropped on update, on clear and when the current user raises Changed, so GetField
 * re-resolves for the new user. SeedDemoPreferences installs records for two demo ids that show
 * inheritance across three levels.
 */
namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Built-in implementation of <see cref="IUserPreferencesService"/>.
/// Stores preferences in memory keyed by userId and scope path.
/// </summary>
public class BuiltinUserPreferencesService : IUserPreferencesService
{
    /// <summary>
    /// Outer key is the user id, inner key the normalized scope path.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, UserPreferences>> _storage = new();
    private readonly PreferencesOptions _options;
    private readonly BrinoRex.Core.Identity.ICurrentUser _currentUser;
    /// <summary>
    /// Holds the configured path's resolution for whichever user was current when it was computed;
    /// OnUserChanged resets it.
    /// </summary>
    private ResolvedPreferences? _cachedPreferences;

    /// <summary>
    /// Initializes a new instance of <see cref="BuiltinUserPreferencesService"/>.
    /// </summary>
    public BuiltinUserPreferencesService(
        PreferencesOptions options,
        BrinoRex.Core.Identity.ICurrentUser currentUser)
    {
        _options = options;
        _currentUser = currentUser;
        // Subscribing here is what lets a user switch reset the cache before the next GetField.
        _currentUser.Changed += OnUserChanged;
    }

    /// <inheritdoc />
    public bool IsEnabled => _options.Enabled;

    /// <inheritdoc />
    public string CurrentScopePath => _options.ScopePath;

    /// <inheritdoc />
    public event Action<ResolvedPreferences>? PreferencesChanged;

    /// <inheritdoc />
    public async Task<ResolvedPreferences> GetPreferencesAsync(string? scopePath = null)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        // Anonymous callers get the option defaults with an empty UserId and empty ResolvedFrom;
        // storage is not read and nothing is cached on this path.
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return new ResolvedPreferences
            {
                ScopePath = scopePath,
                ThemePreference = _options.DefaultTheme,
                PreferredLanguage = _options.DefaultLanguage,
            };
        }

        var userId = _currentUser.UserId;
        var ancestors = PreferencesResolver.GetAncestorPaths(scopePath);
        var records = new List<UserPreferences>();

        // Collect records from root to target (ancestors list is [target, ..., "/"])
        if (_storage.TryGetValue(userId, out var userRecords))
        {
            // With the seeded demo-dev data at "/devtools/ide", "/" gives system and zh-CN,
            // "/devtools" overrides the theme to dark, and "/devtools/ide" overrides the language
            // to en-US, so the result is dark, en-US, with ResolvedFrom ["/", "/devtools",
            // "/devtools/ide"].
            foreach (var ancestor in ancestors.AsEnumerable().Reverse())
            {
                if (userRecords.TryGetValue(ancestor, out var prefs))
                {
                    records.Add(prefs);
                }
            }
        }

        var merged = PreferencesResolver.Merge(records, _options);
        merged.UserId = userId;
        merged.ScopePath = scopePath;
        // Cached only for the configured path, the one GetField reads.
        if (scopePath == PreferencesResolver.NormalizePath(_options.ScopePath))
        {
            _cachedPreferences = merged;
        }

        return await Task.FromResult(merged);
    }

    /// <inheritdoc />
    public async Task<UserPreferences?> GetRawPreferencesAsync(string scopePath)
    {
        // Returns the record stored at exactly this path, with no inheritance; null when anonymous
        // or when nothing is stored there.
        scopePath = PreferencesResolver.NormalizePath(scopePath);

        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return null;
        }

        var userId = _currentUser.UserId;

        if (_storage.TryGetValue(userId, out var userRecords) &&
            userRecords.TryGetValue(scopePath, out var record))
        {
            return await Task.FromResult(record);
        }

        return null;
    }

    /// <inheritdoc />
    public async Task UpdatePreferencesAsync(PreferencesUpdate update, string? scopePath = null)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        // Updates from anonymous callers are dropped without raising PreferencesChanged.
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return;
        }

        var userId = _currentUser.UserId;

        // The user's map and the record for the path are created lazily, so the first update for a
        // path creates both.
        if (!_storage.TryGetValue(userId, out var userRecords))
        {
            userRecords = new Dictionary<string, UserPreferences>();
            _storage[userId] = userRecords;
        }

        if (!userRecords.TryGetValue(scopePath, out var record))
        {
            record = new UserPreferences
            {
                UserId = userId,
                ScopePath = scopePath,
            };
            userRecords[scopePath] = record;
        }

        // Null fields in the update keep the stored value, so this cannot reset a field to
        // inherit.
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
            foreach (var (key, value) in update.CustomFields)
            {
                record.CustomFields[key] = value;
            }
        }

        record.UpdatedAt = DateTime.UtcNow;
        // Clearing before re-resolving lets a resolution at the configured path refill the cache
        // with the new values.
        _cachedPreferences = null;

        var resolved = await GetPreferencesAsync(scopePath);
        // Handlers receive the resolution at the updated path, which need not be the configured
        // one.
        PreferencesChanged?.Invoke(resolved);
    }

    /// <inheritdoc />
    public async Task ClearPreferencesAsync(string scopePath)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath);

        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return;
        }

        var userId = _currentUser.UserId;

        if (_storage.TryGetValue(userId, out var userRecords))
        {
            // Removal takes the exact path only, so deeper records stay and this path inherits
            // from its ancestors again; the event still fires when no record existed.
            userRecords.Remove(scopePath);
        }

        _cachedPreferences = null;

        var resolved = await GetPreferencesAsync(scopePath);
        PreferencesChanged?.Invoke(resolved);
    }

    /// <inheritdoc />
    public T? GetField<T>(string field, T? defaultValue = default)
    {
        if (_cachedPreferences == null)
        {
            // When no user is signed in, the defaults result is cached here as well and stays
            // until an update, clear or user change resets the field.
            _cachedPreferences = GetPreferencesAsync().GetAwaiter().GetResult();
        }

        if (field == "themePreference" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.ThemePreference;
        }

        if (field == "preferredLanguage" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.PreferredLanguage;
        }

        // The type test is on the boxed value, so a value stored with another type returns
        // defaultValue.
        if (_cachedPreferences.CustomFields.TryGetValue(field, out var value) && value is T typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }

    /// <inheritdoc />
    public async Task UpdateFieldAsync(string field, object? value)
    {
        // Known names go to typed properties via ToString, others become one custom field; the
        // write targets the configured scope path and is skipped for anonymous callers.
        var update = new PreferencesUpdate();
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

        await UpdatePreferencesAsync(update);
    }

    /// <summary>
    /// Resets the cache so the next GetField resolves for the newly current user.
    /// </summary>
    private void OnUserChanged()
    {
        _cachedPreferences = null;
    }

    /// <summary>
    /// Seeds demo preferences for the built-in demo users.
    /// Called to initialize a demo scenario so the inheritance chain is visible.
    /// </summary>
    public void SeedDemoPreferences()
    {
        // demo-admin: dark theme at root
        _storage["demo-admin"] = new Dictionary<string, UserPreferences>
        {
            ["/"] = new UserPreferences
            {
                UserId = "demo-admin",
                ScopePath = "/",
                ThemePreference = "dark",
                PreferredLanguage = "zh-CN",
            },
        };

        // demo-dev: inherits system default, with overrides at different paths
        _storage["demo-dev"] = new Dictionary<string, UserPreferences>
        {
            ["/"] = new UserPreferences
            {
                UserId = "demo-dev",
                ScopePath = "/",
                ThemePreference = "system",
                PreferredLanguage = "zh-CN",
            },
            ["/devtools"] = new UserPreferences
            {
                UserId = "demo-dev",
                ScopePath = "/devtools",
                ThemePreference = "dark",
                PreferredLanguage = null, // inherit from /
            },
            ["/devtools/ide"] = new UserPreferences
            {
                UserId = "demo-dev",
                ScopePath = "/devtools/ide",
                ThemePreference = null, // inherit from /devtools
                PreferredLanguage = "en-US",
            },
        };

        // Seeding assigns whole per-user maps, so records already stored for these two ids are
        // replaced, and the cached field values are left as they are.
        Console.WriteLine("[BrinoRex.Identity] Demo preferences seeded.");
    }
}

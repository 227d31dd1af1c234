namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Facade that combines <see cref="IAppPreferencesService"/> and
/// <see cref="IUserPreferencesService"/> into a single resolved view.
///
/// Apply order (lowest → highest priority):
///   1. System defaults (from PreferencesOptions)
///   2. App-level preferences (shared across all users)
///   3. User-level preferences (current user's overrides)
///
/// When a user is not logged in:  defaults + app-level only.
/// When a user is logged in:      defaults + app-level + user-level.
/// </summary>
public class FullyResolvedPreferencesService : IFullyResolvedPreferencesService
{
    private readonly IAppPreferencesService _appService;
    private readonly IUserPreferencesService _userService;
    private readonly BrinoRex.Core.Identity.ICurrentUser _currentUser;
    private readonly PreferencesOptions _options;

    /// <inheritdoc />
    public event Action<ResolvedPreferences>? PreferencesChanged;

    /// <summary>
    /// Initializes a new instance of <see cref="FullyResolvedPreferencesService"/>.
    /// </summary>
    public FullyResolvedPreferencesService(
        IAppPreferencesService appService,
        IUserPreferencesService userService,
        BrinoRex.Core.Identity.ICurrentUser currentUser,
        PreferencesOptions options)
    {
        _appService = appService;
        _userService = userService;
        _currentUser = currentUser;
        _options = options;

        // Any change from either source re-resolves the combined view and raises
        // PreferencesChanged.
        _appService.AppPreferencesChanged += OnAnyChanged;
        // The user service's payload is dropped because it covers only the user layer, not the
        // combined result.
        _userService.PreferencesChanged += _ => OnAnyChanged();
    }

    /// <inheritdoc />
    public async Task<ResolvedPreferences> GetFullyResolvedPreferencesAsync(string? scopePath = null)
    {
        // Normalised once here so that the app lookup, the user lookup and the result all use the
        // same path form.
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        var appResolved = await _appService.GetAppPreferencesAsync(scopePath);

        ResolvedPreferences? userResolved = null;
        // Being authenticated is not enough; a null UserId is treated as signed out and gets
        // defaults plus app-level only.
        if (_currentUser.IsAuthenticated && _currentUser.UserId != null)
        {
            userResolved = await _userService.GetPreferencesAsync(scopePath);

            // Merge the user's own records over the app-level values, so that fields no user record sets keep them
            var userRecords = new List<UserPreferences>();
            foreach (var path in userResolved.ResolvedFrom)
            {
                if (await _userService.GetRawPreferencesAsync(path) is { } record)
                {
                    userRecords.Add(record);
                }
            }
            // The app-level theme and language become the fallback for any field that none of the
            // user's records sets.
            userResolved = PreferencesResolver.Merge(userRecords, new PreferencesOptions
            {
                DefaultTheme = appResolved.ThemePreference,
                DefaultLanguage = appResolved.PreferredLanguage,
            });
        }

        // Layer 1: system defaults
        var result = new ResolvedPreferences
        {
            UserId = _currentUser.UserId ?? "__app__",
            ScopePath = scopePath,
            ThemePreference = _options.DefaultTheme,
            PreferredLanguage = _options.DefaultLanguage,
        };

        // Layer 2: app-level preferences override system defaults
        ApplyLayer(result, appResolved);

        // Layer 3: user-level preferences override app-level
        if (userResolved != null)
        {
            ApplyLayer(result, userResolved);
        }

        // Track where values came from
        result.ResolvedFrom = new() { "system-defaults" };
        // Example: ["system-defaults", "app:/,/devtools", "user:/"]. A layer with no records adds
        // no entry.
        if (appResolved.ResolvedFrom.Count > 0)
        {
            result.ResolvedFrom.Add($"app:{string.Join(",", appResolved.ResolvedFrom)}");
        }
        if (userResolved?.ResolvedFrom.Count > 0)
        {
            result.ResolvedFrom.Add($"user:{string.Join(",", userResolved.ResolvedFrom)}");
        }

        return result;
    }

    /// <summary>
    /// Applies a resolved preferences layer onto the target when the layer contains any records.
    /// </summary>
    private static void ApplyLayer(ResolvedPreferences target, ResolvedPreferences layer)
    {
        // A layer without records is skipped entirely, so its defaults never overwrite a lower
        // layer.
        if (layer.ResolvedFrom.Count > 0)
        {
            // Only layers that actually contain records are applied
            target.ThemePreference = layer.ThemePreference;
            target.PreferredLanguage = layer.PreferredLanguage;
            foreach (var (key, value) in layer.CustomFields)
            {
                // Custom fields merge key by key, so keys set only by a lower layer survive.
                target.CustomFields[key] = value;
            }
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. Any exception must be caught here, since
    /// nothing awaits it. It always resolves the configured scope, whichever scope changed.
    /// </summary>
    private async void OnAnyChanged()
    {
        try
        {
            var resolved = await GetFullyResolvedPreferencesAsync();
            PreferencesChanged?.Invoke(resolved);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Failed to refresh fully resolved preferences: {ex.Message}");
        }
    }
}

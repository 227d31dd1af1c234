namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Represents a user's preference settings at a specific scope level.
/// Stored as a flat record, resolved via hierarchical traversal at runtime.
/// </summary>
public class UserPreferences
{
    /// <summary>
    /// The user ID this preference belongs to.
    /// </summary>
    public string UserId { get; set; } = "";

    /// <summary>
    /// The scope path where these preferences are anchored (e.g., "/", "/devtools", "/devtools/ide").
    /// </summary>
    public string ScopePath { get; set; } = "/";

    /// <summary>
    /// Theme preference for this scope: 'light', 'dark', or 'system'. Null means inherit from parent.
    /// </summary>
    public string? ThemePreference { get; set; }

    /// <summary>
    /// UI language preference for this scope using BCP 47 language tags. Null means inherit.
    /// </summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>
    /// Extensible key-value pairs for application-specific preferences.
    /// </summary>
    public Dictionary<string, object?> CustomFields { get; set; } = new();

    /// <summary>
    /// Timestamp when this record was created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when this record was last updated.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents the fully resolved effective preferences for the current user at a given scope path.
/// This is the runtime output after walking the scope inheritance chain.
/// </summary>
public class ResolvedPreferences
{
    /// <summary>
    /// The user ID these preferences resolved for.
    /// </summary>
    public string UserId { get; set; } = "";

    /// <summary>
    /// The scope path these preferences resolved at.
    /// </summary>
    public string ScopePath { get; set; } = "/";

    /// <summary>
    /// The resolved theme preference: 'light', 'dark', or 'system'.
    /// </summary>
    public string ThemePreference { get; set; } = "system";

    /// <summary>
    /// The resolved UI language preference (BCP 47).
    /// </summary>
    public string PreferredLanguage { get; set; } = "zh-CN";

    /// <summary>
    /// Merged custom fields from all inherited scope records.
    /// </summary>
    public Dictionary<string, object?> CustomFields { get; set; } = new();

    /// <summary>
    /// List of scope paths that contributed to this resolved result, ordered from root to target.
    /// Useful for debugging and UI display.
    /// </summary>
    public List<string> ResolvedFrom { get; set; } = new();
}

/// <summary>
/// Represents preference updates. Only non-null properties are applied.
/// </summary>
public class PreferencesUpdate
{
    /// <summary>
    /// Set to update theme preference.
    /// </summary>
    public string? ThemePreference { get; set; }

    /// <summary>
    /// Set to update language preference.
    /// </summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>
    /// Set to add or update custom fields. Existing keys are merged.
    /// </summary>
    public Dictionary<string, object?>? CustomFields { get; set; }
}

namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Preference field name constants.
/// </summary>
public static class PreferenceFields
{
    /// <summary>Theme preference (light/dark/system)</summary>
    public const string ThemePreference = "themePreference";

    /// <summary>Preferred language</summary>
    public const string PreferredLanguage = "preferredLanguage";
}

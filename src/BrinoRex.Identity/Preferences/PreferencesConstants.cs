namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Constants for the Preferences storage layout.
/// </summary>
public static class PreferencesConstants
{
    /// <summary>Special UserId for app-level preferences shared across all users.</summary>
    public const string AppUserId = "__app__";

    /// <summary>Default root scope path.</summary>
    public const string RootScope = "/";
}

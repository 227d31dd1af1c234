namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Configuration options for the preferences module.
/// </summary>
public class PreferencesOptions
{
    /// <summary>
    /// Whether the preferences system is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The remote API endpoint for syncing preferences.
    /// </summary>
    public string ApiEndpoint { get; set; } = "";

    /// <summary>
    /// The current scope path for preference resolution.
    /// </summary>
    public string ScopePath { get; set; } = "/";

    /// <summary>
    /// The system default theme preference.
    /// </summary>
    public string DefaultTheme { get; set; } = "system";

    /// <summary>
    /// The system default language preference.
    /// </summary>
    public string DefaultLanguage { get; set; } = "zh-CN";

    /// <summary>
    /// Whether to automatically sync preferences on login.
    /// </summary>
    public bool SyncOnLogin { get; set; } = true;
}

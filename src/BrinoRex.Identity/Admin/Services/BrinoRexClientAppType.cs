namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Native client app type for server configuration.
/// </summary>
public enum BrinoRexClientAppType
{
    /// <summary>
    /// Native MAUI application.
    /// </summary>
    Native,

    /// <summary>
    /// Web application (brinorex.auth.Blazor-Web).
    /// </summary>
    Web
}

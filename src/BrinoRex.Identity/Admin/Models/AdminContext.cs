/*
 * Holds the admin session's current selection of server, realm and client, and offers checks on
 * the selected server's Type.
 */
namespace BrinoRex.Identity.Admin.Models;

public class AdminContext
{
    #region Public Properties

    /// <summary>
    /// Current admin server
    /// </summary>
    public AdminServer? CurrentServer { get; set; }

    /// <summary>
    /// Current realm (Keycloak only)
    /// </summary>
    public string? CurrentRealm { get; set; }

    /// <summary>
    /// Current client
    /// </summary>
    public string? CurrentClient { get; set; }

    #endregion

    #region Helper Methods

    public bool HasServer => CurrentServer != null;
    /// <summary>
    /// All three type checks return false when no server is selected, because the null-conditional
    /// gives a null Type that equals no enum value.
    /// </summary>
    public bool IsKeycloak => CurrentServer?.Type == ServerType.Keycloak;
    public bool IsSharedProfile => CurrentServer?.Type == ServerType.SharedProfile;
    public bool IsBrinoRexApp => CurrentServer?.Type == ServerType.BrinoRexApp;

    /// <summary>
    /// Copies the three references into a new context, so both contexts share one AdminServer
    /// object and edits to its properties show in each.
    /// </summary>
    public AdminContext Clone()
    {
        return new AdminContext
        {
            CurrentServer = CurrentServer,
            CurrentRealm = CurrentRealm,
            CurrentClient = CurrentClient
        };
    }

    #endregion
}

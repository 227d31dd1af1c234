/*
 * Groups the credential fields for a server connection; every field except Method is nullable, and
 * nothing here checks which ones are filled.
 */
namespace BrinoRex.Identity.Admin.Models;

public class AuthConfig
{
    #region Public Properties

    public AuthMethod Method { get; set; }
    public string? Token { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? Realm { get; set; }

    #endregion
}

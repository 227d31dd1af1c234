/*
 * Settings for local sign-in: guest access with its id and display name, auto sign-in of the last
 * user, and whether a password is required.
 */
namespace BrinoRex.Identity.Local;
public class LocalIdentityOptions
{
    public bool AllowGuest { get; set; } = true;
    public bool AutoSignInLastUser { get; set; } = true;
    public bool PasswordRequired { get; set; } = false;
    public string GuestUserId { get; set; } = "guest";
    public string GuestDisplayName { get; set; } = "访客";
}

namespace BrinoRex.Core;

/// <summary>
/// Prepares the application's data folder and each user's data folder.
/// </summary>
public interface IAppDataInitializer
{
    /// <summary>Prepares the application data folder (called once at start-up).</summary>
    Task InitializeAppDataAsync(string appDataDirectory);

    /// <summary>Prepares a user's data folder (called when the user signs in).</summary>
    Task InitializeUserDataAsync(string userDataDirectory, string userId);
}

using BrinoRex.Core;

namespace BrinoRex.Identity.Hybrid;

/// <summary>
/// Default data-folder initializer: makes sure the application and user folders exist.
/// </summary>
public class DefaultAppDataInitializer : IAppDataInitializer
{
    public Task InitializeAppDataAsync(string appDataDirectory)
    {
        Directory.CreateDirectory(appDataDirectory);
        return Task.CompletedTask;
    }

    public Task InitializeUserDataAsync(string userDataDirectory, string userId)
    {
        Directory.CreateDirectory(userDataDirectory);
        return Task.CompletedTask;
    }
}

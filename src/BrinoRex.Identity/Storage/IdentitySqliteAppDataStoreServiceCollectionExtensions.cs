using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core.IO;
using BrinoRex.Core.Storage;

namespace BrinoRex.Identity.Storage;

public static class IdentityAppDataStoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IAppDataStore"/> as a singleton SQLite-backed key-value store,
    /// but only if no other implementation of <see cref="IAppDataStore"/> has already been registered.
    ///
    /// Database resolution order:
    /// 1. If <paramref name="databasePath"/> is provided, use it.
    /// 2. Otherwise, resolve from DI: <see cref="IAppDataPath.AppDatabase"/> → %LocalAppData%/BrinoRex/app.db.
    ///
    /// Host applications can override this by registering their own IAppDataStore
    /// before this method is called.
    /// </summary>
    internal static IServiceCollection AddFallbackIdentityAppDataStore(
        this IServiceCollection services,
        string? databasePath = null)
    {
        // An IAppDataStore registered earlier wins. The factory runs only when the singleton is
        // first resolved.
        services.TryAddSingleton<IAppDataStore>(sp =>
        {
            var dbPath = ResolveAppDbPath(sp, databasePath);
            var appDataRoot = ResolveAppDataRoot(sp, dbPath);
            var store = new IdentitySqliteAppDataStore(dbPath, appDataRoot);
            // Setup starts in the background at resolve time. GetKeyValue blocks until it
            // finishes.
            store.BeginInitialize();
            return store;
        });

        return services;
    }

    /// <summary>
    /// An explicit path beats any provider. Providers are tried in order: IAppDataPath, then
    /// IUserDataPath, then LocalApplicationData.
    /// </summary>
    private static string ResolveAppDbPath(IServiceProvider sp, string? databasePath)
    {
        // Explicit path takes precedence
        if (!string.IsNullOrWhiteSpace(databasePath))
        {
            return databasePath;
        }

        // Try IAppDataPath first
        var appDataPath = sp.GetService<IAppDataPath>();
        if (appDataPath != null)
        {
            return appDataPath.AppDatabase;
        }

        // Fall back to IUserDataPath
        var userDataPath = sp.GetService<IUserDataPath>();
        if (userDataPath != null)
        {
            return Path.Combine(userDataPath.AppDataRoot, "app.db");
        }

        // Last resort: well-known local path
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrinoRex",
            "app.db");
    }

    /// <summary>
    /// Locates the legacy app-storage.db. It ignores an explicit databasePath, so with no path
    /// providers it uses the database's own directory.
    /// </summary>
    private static string ResolveAppDataRoot(IServiceProvider sp, string dbPath)
    {
        // Try IAppDataPath first
        var appDataPath = sp.GetService<IAppDataPath>();
        if (appDataPath != null)
        {
            return appDataPath.AppDataRoot;
        }

        // Fall back to IUserDataPath
        var userDataPath = sp.GetService<IUserDataPath>();
        if (userDataPath != null)
        {
            return userDataPath.AppDataRoot;
        }

        // Fall back to database directory
        return Path.GetDirectoryName(dbPath) ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrinoRex");
    }
}

using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core;
using BrinoRex.Core.Storage;
using BrinoRex.Identity.Storage;

namespace BrinoRex.Identity;

/// <summary>
/// Extension methods for registering SQLite-backed identity and user preference storage.
/// </summary>
public static class SqliteStorageServiceCollectionExtensions
{
    /// <summary>
    /// Registers SQLite-backed storage for both identity (<see cref="IIdentityStorage"/>)
    /// and user preferences (<see cref="IUserPreferences"/>) and async preferences (<see cref="IAsyncUserPreferences"/>).
    /// <para>
    /// Existing registrations are replaced with adapters that delegate to the <see cref="IAppDataStore"/>.
    /// </para>
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentitySqliteStorage(
        this IServiceCollection services,
        string? databasePath = null,
        bool shareAcrossScopes = false)
    {
        // Register the core storage if not already registered
        services.AddFallbackIdentityAppDataStore(databasePath);

        // Remove any existing IUserPreferences / IIdentityStorage registrations
        services.RemoveAll<IUserPreferences>();
        // Removing earlier registrations keeps resolution of all registered services of these
        // types from also returning implementations added before this call.
        services.RemoveAll<IAsyncUserPreferences>();
        services.RemoveAll<IIdentityStorage>();

        if (shareAcrossScopes)
        {
            // Singleton: suitable for server or explicitly shared scenarios.
            services.AddSingleton<IUserPreferences>(sp => CreatePreferences(sp));
            // Async preferences must keep the same lifetime as IUserPreferences so they do not
            // hold a shorter-lived instance.
            services.AddSingleton<IAsyncUserPreferences>(sp => CreateAsyncPreferences(sp));
            services.AddSingleton<IIdentityStorage>(sp => CreateIdentityStorage(sp));
        }
        else
        {
            // Scoped: one instance per service scope.
            services.AddScoped<IUserPreferences>(sp => CreatePreferences(sp));
            services.AddScoped<IAsyncUserPreferences>(sp => CreateAsyncPreferences(sp));
            services.AddScoped<IIdentityStorage>(sp => CreateIdentityStorage(sp));
        }

        return services;
    }

    private static UnifiedUserPreferences CreatePreferences(IServiceProvider sp)
    {
        var store = sp.GetRequiredService<IAppDataStore>();
        // The policy and remote store are optional and may be null.
        var policy = sp.GetService<IUserPreferenceRoutingPolicy>();
        var remoteStore = sp.GetService<IUserPreferenceSyncStore>();
        // Preferences and identity use separate key-value partitions of the store; renaming either
        // partition points it at different data.
        return new UnifiedUserPreferences(store.GetKeyValue("core"), policy, remoteStore);
    }

    private static IAsyncUserPreferences CreateAsyncPreferences(IServiceProvider sp)
    {
        // Resolves the same IUserPreferences instance registered above, so both interfaces share
        // one preferences object per scope or per process; it is wrapped only when that object
        // lacks async support.
        var syncPrefs = sp.GetRequiredService<IUserPreferences>();
        return syncPrefs as IAsyncUserPreferences
               ?? new SyncUserPreferencesAdapter(syncPrefs);
    }

    private static UnifiedIdentityStorage CreateIdentityStorage(IServiceProvider sp)
    {
        var store = sp.GetRequiredService<IAppDataStore>();
        return new UnifiedIdentityStorage(store.GetKeyValue("identity"));
    }
}

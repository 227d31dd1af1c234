/*
 * Registers the hybrid identity setup, which combines local user accounts with optional external
 * sign-in. Options are built and registered as singletons at call time. Scoped services are then
 * chained through factories: storage feeds the user store, and the store and options feed the user
 * service. All of them, plus optional services resolved with GetService, are passed into
 * HybridIdentityService, so a missing optional service arrives as null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.IO;
using BrinoRex.Core.Storage;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.Users;

namespace BrinoRex.Identity.Hybrid;

/// <summary>
/// 混合认证服务扩展
/// Hybrid Identity Service Extensions
/// </summary>
public static class HybridServiceCollectionExtensions
{
    /// <summary>
    /// 添加 BrinoRex Identity 混合认证服务（外部认证 + 本地用户管理）
    /// Add BrinoRex Identity Hybrid Service (External Auth + Local User Management)
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentityHybrid(
        this IServiceCollection services,
        Action<LocalIdentityOptions>? configure = null)
    {
        var options = new LocalIdentityOptions();
        configure?.Invoke(options);

        // The configure callback runs once, here, and later changes to the same instance are
        // shared by every scope.
        services.AddSingleton(options);

        var identityOptions = new IdentityOptions
        {
            Mode = AuthenticationMode.Hybrid
        };
        services.AddSingleton(identityOptions);

        // TryAddEnumerable skips adding DefaultAppDataInitializer if it is already registered, so
        // repeated calls do not duplicate it.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAppDataInitializer, DefaultAppDataInitializer>());

        // 使用统一存储接口
        // Use unified storage interface
        services.TryAddScoped<IIdentityStorage, InMemoryIdentityStorage>();

        // 规范用户ID服务（单例，全局共享）
        // Canonical user ID service (singleton, shared globally)
        services.TryAddSingleton<ICanonicalUserIdService>(sp =>
        {
            // The app data store is optional and may be null when passed to
            // CanonicalUserIdService.
            var appData = sp.GetService<IAppDataStore>();
            return new CanonicalUserIdService(appData);
        });

        // 用户存储（存储用户账号）
        // User store (stores user accounts)
        services.AddScoped<ILocalUserStore>(sp =>
        {
            // The store is created over whichever IIdentityStorage is registered;
            // InMemoryIdentityStorage is used only if none was registered earlier.
            var storage = sp.GetRequiredService<IIdentityStorage>();
            return new LocalStorageUserStore(storage);
        });

        // 本地当前用户
        // Local current user
        services.AddScoped<LocalCurrentUser>();
        // ICurrentUser forwards to the scoped LocalCurrentUser, so both names resolve to the same
        // instance within a scope.
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<LocalCurrentUser>());

        // 用户服务
        // User service
        services.AddScoped<ILocalUserService>(sp =>
        {
            var options = sp.GetRequiredService<LocalIdentityOptions>();
            var store = sp.GetRequiredService<ILocalUserStore>();
            return new LocalUserService(options, store);
        });

        services.TryAddScoped<Local.LocalSharedProfileService>();
        // The same forwarding is used here, so ISharedProfileService and LocalSharedProfileService
        // share one instance per scope.
        services.TryAddScoped<ISharedProfileService>(sp => sp.GetRequiredService<Local.LocalSharedProfileService>());

        // 用户ID迁移服务（确保用户名全局唯一且创建后不可更改）
        // User ID migration service (ensures username is globally unique and immutable)
        services.AddScoped<Local.ILocalUserIdMigrationService>(sp =>
        {
            var store = sp.GetRequiredService<ILocalUserStore>();
            // The app data store and user data path are optional here and may be null.
            var appData = sp.GetService<IAppDataStore>();
            var userDataPath = sp.GetService<IUserDataPath>();
            return new Local.LocalUserIdMigrationService(store, appData, userDataPath);
        });

        // 混合认证服务 - IIdentityService忠实实现品
        // Hybrid Identity Service - IIdentityService implementation
        services.AddScoped<IIdentityService>(sp =>
        {
            var options = sp.GetRequiredService<LocalIdentityOptions>();
            var localUserService = sp.GetRequiredService<ILocalUserService>();
            var localCurrentUser = sp.GetRequiredService<LocalCurrentUser>();
            var localUserStore = sp.GetRequiredService<ILocalUserStore>();
            // Device features, the user data path, the migration service and IdentityService are
            // all optional and may be null; the initializers come as a possibly empty sequence.
            var deviceFeatures = sp.GetService<IDeviceFeatures>();
            var initializers = sp.GetServices<IAppDataInitializer>();
            var userDataPath = sp.GetService<IUserDataPath>();
            var migrationService = sp.GetService<ILocalUserIdMigrationService>();

            // Plain Add is used here, so a later registration of IIdentityService would take
            // precedence when a single instance is resolved.
            return new HybridIdentityService(options, localUserService, localCurrentUser, localUserStore, deviceFeatures, initializers, sp.GetService<IdentityService>(), userDataPath, migrationService);
        });

        return services;
    }
}

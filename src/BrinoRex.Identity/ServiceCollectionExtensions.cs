/*
 * Registers the identity services for a Blazor WebAssembly app in the dependency container, driven
 * by one IdentityOptions instance. The public entry point registers the options as a singleton,
 * then storage, the current user, authentication state and IdentityService. After that come
 * profile storage and, when their flags are set, preference sync, shared profiles, multi-tenancy,
 * authorization and offline support. Many scoped registrations register a concrete class and then
 * map its interface to that class, so both resolve to one instance per scope. Factories read the
 * options when a service is created, so later changes to the options object are still seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using BrinoRex.Identity.Authorization;
using BrinoRex.Identity.Offline;
using BrinoRex.Identity.Storage;
using BrinoRex.Identity.Users;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Extension methods for registering BrinoRex Identity services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds BrinoRex Identity services to the service collection.
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentity(
        this IServiceCollection services,
        Action<IdentityOptions>? configure = null)
    {
        // A null configure leaves every option at its default before the call is handed to the
        // explicit overload.
        var options = new IdentityOptions();
        configure?.Invoke(options);
        return services.AddBrinoRexIdentity(options);
    }

    /// <summary>
    /// Adds BrinoRex Identity services to the service collection with explicit options.
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentity(
        this IServiceCollection services,
        IdentityOptions options)
    {
        // Register options
        services.AddSingleton(options);

        // Register storage based on configuration
        RegisterStorageServices(services, options);
        
        // Register canonical user ID service
        services.TryAddSingleton<ICanonicalUserIdService>(sp => 
            new CanonicalUserIdService(sp.GetService<BrinoRex.Core.Storage.IAppDataStore>()));

        // Register core identity services
        services.AddScoped<CurrentUser>();
        // Forwarding the interface to the concrete registration means code that asks for
        // ICurrentUser and code that asks for CurrentUser share one object per scope.
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());

        // Configure authentication based on mode
        if (options.Mode == AuthenticationMode.OpenIdConnect && options.OpenIdConnect != null)
        {
            // Only the OIDC branch calls AddOidcAuthentication, which registers the framework's
            // AuthenticationStateProvider that the wrapper below resolves as its fallback.
            ConfigureOidc(services, options.OpenIdConnect);

            // Register custom state provider that wraps the default provider
            services.AddScoped<IdentityAuthenticationStateProvider>(sp =>
            {
                var currentUser = sp.GetRequiredService<CurrentUser>();
                // In this branch AuthenticationStateProvider is not remapped, so consumers of that
                // type get the framework provider rather than this wrapper.
                var defaultProvider = sp.GetRequiredService<AuthenticationStateProvider>();
                return new IdentityAuthenticationStateProvider(currentUser, defaultProvider);
            });
        }
        else
        {
            // For custom authentication, register custom providers
            services.AddScoped<IdentityAuthenticationStateProvider>(sp =>
                new IdentityAuthenticationStateProvider(
                    sp.GetRequiredService<CurrentUser>(),
                    null)); // No default provider to fall back to

            // With no framework provider registered, AuthenticationStateProvider is mapped to the
            // wrapper so Blazor's authorization components use it directly.
            services.AddScoped<AuthenticationStateProvider>(sp =>
                sp.GetRequiredService<IdentityAuthenticationStateProvider>());
        }

        // Register authentication service
        services.AddScoped<IdentityService>(sp =>
        {
            // This resolves the same singleton registered at the top of the method, so the factory
            // sees the options as they are when the service is created.
            var options = sp.GetRequiredService<IdentityOptions>();
            var currentUser = sp.GetRequiredService<CurrentUser>();
            var stateProvider = sp.GetRequiredService<IdentityAuthenticationStateProvider>();
            var navigationManager = sp.GetRequiredService<NavigationManager>();
            // GetService returns null when no access token provider is registered, which can
            // happen outside the OIDC branch, so IdentityService receives null there.
            var tokenProvider = sp.GetService<Microsoft.AspNetCore.Components.WebAssembly.Authentication.IAccessTokenProvider>();
            return new IdentityService(options, currentUser, stateProvider, navigationManager, tokenProvider);
        });
        // IIdentityService, IdentityService and the validation-evidence token provider below all
        // resolve to the same scoped IdentityService.
        services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<IdentityService>());

        // Register validation-evidence service credential provider
        services.AddScoped<BrinoRex.Core.ValidationEvidence.IValidationEvidenceAccessTokenProvider>(sp =>
            sp.GetRequiredService<IdentityService>());

        // Register user profile services
        services.AddScoped<LocalUserProfileService>();
        // Both concrete profile services are registered in every mode so the switch below can
        // forward to either of them.
        services.AddScoped<RemoteUserProfileService>();

        // A ProfileStorage value outside these three cases registers no IUserProfileService.
        switch (options.ProfileStorage)
        {
            case ProfileStorageMode.LocalOnly:
                services.AddScoped<IUserProfileService>(sp => sp.GetRequiredService<LocalUserProfileService>());
                break;
            case ProfileStorageMode.RemoteApi:
                services.AddScoped<IUserProfileService>(sp => sp.GetRequiredService<RemoteUserProfileService>());
                break;
            case ProfileStorageMode.Hybrid:
                services.AddScoped<IUserProfileService, HybridUserProfileService>();
                break;
        }

        // Register preferences sync
        if (options.AutoSyncPreferences)
        {
            services.AddScoped<UserPreferencesSync>();
            services.AddScoped<IUserPreferencesSync>(sp => sp.GetRequiredService<UserPreferencesSync>());
        }

        // Register shared profile services
        if (options.SharedProfile?.Enabled == true)
        {
            services.AddScoped<SharedProfileService>();
            services.AddScoped<ISharedProfileService>(sp => sp.GetRequiredService<SharedProfileService>());

            // The admin service is reached only inside the enabled shared-profile block, so
            // EnableAdmin alone registers nothing.
            if (options.SharedProfile.EnableAdmin)
            {
                services.AddScoped<BrinoRex.Identity.Admin.SharedProfileAdminService>();
                services.AddScoped<BrinoRex.Identity.Admin.ISharedProfileAdminService>(sp =>
                    sp.GetRequiredService<BrinoRex.Identity.Admin.SharedProfileAdminService>());
            }
        }

        // Register multi-tenant services
        if (options.MultiTenant?.Enabled == true)
        {
            // Register resolvers based on configured strategy
            RegisterTenantResolvers(services, options.MultiTenant);

            // Register TenantContext
            services.AddScoped<TenantContext>(sp =>
            {
                // IIdentityStorage is always available here because RegisterStorageServices runs
                // before this point.
                var identityOptions = sp.GetRequiredService<IdentityOptions>();
                var currentUser = sp.GetRequiredService<ICurrentUser>();
                var identityStorage = sp.GetRequiredService<IIdentityStorage>();
                var tenantResolver = sp.GetService<BrinoRex.Identity.Tenants.ITenantResolver>();
                return new TenantContext(identityOptions, currentUser, identityStorage, tenantResolver);
            });
            services.AddScoped<ITenantContext>(sp => sp.GetRequiredService<TenantContext>());

            // Register remote tenant service if API endpoint configured
            if (!string.IsNullOrEmpty(options.MultiTenant.TenantApiEndpoint))
            {
                // With an empty or null endpoint, no ITenantService is registered here.
                services.AddScoped<ITenantService, RemoteTenantService>();
            }

        }

        // Register authorization services
        RegisterAuthorizationServices(services, options);

        // Register offline services if enabled
        if (options.Offline.Enabled)
        {
            // Offline registration reads Offline.Enabled directly, without a null check, unlike
            // the MultiTenant and SharedProfile blocks above.
            RegisterOfflineServices(services, options);
        }

        // This message is written to the console on every call.
        Console.WriteLine("[BrinoRex.Identity] Identity services registered.");

        return services;
    }

    /// <summary>
    /// Registers the offline service, which gets JS interop, the chosen IIdentityStorage and the
    /// options.
    /// </summary>
    private static void RegisterOfflineServices(IServiceCollection services, IdentityOptions options)
    {
        services.AddScoped<OfflineAuthenticationService>(sp =>
        {
            var jsRuntime = sp.GetRequiredService<IJSRuntime>();
            var identityStorage = sp.GetRequiredService<IIdentityStorage>();
            var identityOptions = sp.GetRequiredService<IdentityOptions>();
            return new OfflineAuthenticationService(jsRuntime, identityStorage, identityOptions);
        });
        services.AddScoped<IOfflineAuthenticationService>(sp => 
            sp.GetRequiredService<OfflineAuthenticationService>());

        // TotalHours is fractional, so a 90-minute grace period is logged as 1.5h and a three-day
        // period as 72h.
        Console.WriteLine($"[BrinoRex.Identity] Offline support enabled. Grace period: {options.Offline.GracePeriod.TotalHours}h, Access level: {options.Offline.AccessLevel}");
    }

    /// <summary>
    /// Policy providers and the ABAC service are added only for the ABAC and Hybrid models, while
    /// the RBAC AuthorizationService is registered for every model.
    /// </summary>
    private static void RegisterAuthorizationServices(IServiceCollection services, IdentityOptions options)
    {
        // Register policy providers if needed
        if (options.Authorization.Model == PermissionModel.ABAC || 
            options.Authorization.Model == PermissionModel.Hybrid)
        {
            // TryAdd keeps any provider the app registered before this call; each interface is
            // then forwarded to the same in-memory singleton.
            services.TryAddSingleton<InMemoryPolicyProvider>();
            services.TryAddSingleton<IAuthorizationPolicyProvider>(sp => sp.GetRequiredService<InMemoryPolicyProvider>());
            services.TryAddSingleton<InMemoryAbacPolicyProvider>();
            services.TryAddSingleton<IAbacPolicyProvider>(sp => sp.GetRequiredService<InMemoryAbacPolicyProvider>());
            services.TryAddSingleton<IAbacPolicyCombiningAlgorithm, DenyOverridesCombiningAlgorithm>();
        }

        // Register RBAC authorization service (implements IAuthorizationService)
        services.AddScoped<AuthorizationService>(sp =>
        {
            var identityOptions = sp.GetRequiredService<IdentityOptions>();
            // Both lookups may return null: the policy provider in models other than ABAC and
            // Hybrid, and the tenant context when multi-tenancy is off.
            var policyProvider = sp.GetService<IAuthorizationPolicyProvider>();
            var tenantContext = sp.GetService<ITenantContext>();
            return new AuthorizationService(identityOptions, policyProvider, tenantContext);
        });
        services.AddScoped<IAuthorizationService>(sp => sp.GetRequiredService<AuthorizationService>());

        // Register ABAC authorization service and unified service
        if (options.Authorization.Model == PermissionModel.ABAC || 
            options.Authorization.Model == PermissionModel.Hybrid)
        {
            // GetRequiredService for IAbacPolicyProvider succeeds because the first block, under
            // the same condition, registered it unless the app already had one.
            services.AddScoped<AbacAuthorizationService>(sp =>
            {
                var identityOptions = sp.GetRequiredService<IdentityOptions>();
                var abacProvider = sp.GetRequiredService<IAbacPolicyProvider>();
                var tenantContext = sp.GetService<ITenantContext>();
                var combiningAlgorithm = sp.GetService<IAbacPolicyCombiningAlgorithm>();
                return new AbacAuthorizationService(identityOptions, abacProvider, tenantContext, combiningAlgorithm);
            });
            // IBrinoRexAuthorizationService is registered only for ABAC and Hybrid, so resolving
            // it under other models fails.
            services.AddScoped<IBrinoRexAuthorizationService>(sp => sp.GetRequiredService<AbacAuthorizationService>());
        }
    }

    /// <summary>
    /// Copies the library's OIDC settings into the framework's remote authentication options when
    /// the options are built.
    /// </summary>
    private static void ConfigureOidc(IServiceCollection services, OpenIdConnectOptions oidc)
    {
        services.AddOidcAuthentication(opts =>
        {
            opts.ProviderOptions.Authority = oidc.Authority;
            opts.ProviderOptions.ClientId = oidc.ClientId;
            opts.ProviderOptions.ResponseType = oidc.ResponseType;
            opts.AuthenticationPaths.LogInCallbackPath = oidc.CallbackPath;
            opts.AuthenticationPaths.LogOutCallbackPath = oidc.SignedOutCallbackPath;
            // The login and logout page paths are derived from the callback paths through
            // IdentityService.ActionPath, so changing a callback path also moves these pages.
            opts.AuthenticationPaths.LogInPath = IdentityService.ActionPath(oidc.CallbackPath, Microsoft.AspNetCore.Components.WebAssembly.Authentication.RemoteAuthenticationActions.LogIn);
            opts.AuthenticationPaths.LogOutPath = IdentityService.ActionPath(oidc.SignedOutCallbackPath, Microsoft.AspNetCore.Components.WebAssembly.Authentication.RemoteAuthenticationActions.LogOut);
            // The leading slash is removed, so "/auth/callback" is sent as "auth/callback".
            opts.ProviderOptions.RedirectUri = oidc.CallbackPath.TrimStart('/');
            opts.ProviderOptions.PostLogoutRedirectUri = oidc.SignedOutCallbackPath.TrimStart('/');
            // Clearing the framework's default scopes first means only the configured scopes are
            // requested, with none left over from the defaults.
            opts.ProviderOptions.DefaultScopes.Clear();
            foreach (var scope in oidc.Scopes)
            {
                opts.ProviderOptions.DefaultScopes.Add(scope);
            }
            // This must come after the value derived from SignedOutCallbackPath, which it
            // overrides whenever a non-empty explicit URI is set.
            if (!string.IsNullOrEmpty(oidc.PostLogoutRedirectUri))
            {
                opts.ProviderOptions.PostLogoutRedirectUri = oidc.PostLogoutRedirectUri;
            }

            // Add additional parameters
            foreach (var (key, value) in oidc.AdditionalParameters)
            {
                // Parameters are copied by key, so a value such as the Auth0 audience reaches the
                // provider request.
                opts.ProviderOptions.AdditionalProviderParameters[key] = value;
            }
        });
    }

    private static void RegisterStorageServices(IServiceCollection services, IdentityOptions options)
    {
        // TryAddScoped keeps an IIdentityStorage that the app registered before this call, so the
        // switch only supplies a default.
        switch (options.TokenStorage.RefreshTokenStorage)
        {
            case TokenStorage.LocalStorage:
                services.TryAddScoped<IIdentityStorage>(sp => 
                    new LocalStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
                break;
            case TokenStorage.SessionStorage:
                services.TryAddScoped<IIdentityStorage>(sp => 
                    new SessionStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
                break;
            case TokenStorage.ProtectedBrowserStorage:
                services.TryAddScoped<IIdentityStorage>(sp => 
                    new ProtectedBrowserStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
                break;
            // Memory and any unlisted value fall through to the in-memory store.
            case TokenStorage.Memory:
            default:
                services.TryAddScoped<IIdentityStorage, InMemoryIdentityStorage>();
                break;
        }

        // Also register storage implementations for direct injection
        services.TryAddScoped<LocalStorageIdentityStorage>(sp => 
            new LocalStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
        services.TryAddScoped<SessionStorageIdentityStorage>(sp => 
            new SessionStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
        services.TryAddScoped<ProtectedBrowserStorageIdentityStorage>(sp => 
            new ProtectedBrowserStorageIdentityStorage(sp.GetRequiredService<IJSRuntime>()));
    }

    /// <summary>
    /// Builds an ordered list of resolver types, then registers one composite ITenantResolver built
    /// from them in that order: storage, query string and then at most one strategy-specific
    /// resolver.
    /// </summary>
    private static void RegisterTenantResolvers(IServiceCollection services, MultiTenantOptions options)
    {
        var resolvers = new List<Type>();

        // Always register storage and query string resolvers as fallbacks
        services.AddScoped<Tenants.StorageTenantResolver>();
        resolvers.Add(typeof(Tenants.StorageTenantResolver));

        // The factory reads QueryParameterName when the resolver is created, not at registration.
        services.AddScoped<Tenants.QueryStringTenantResolver>(sp =>
            new Tenants.QueryStringTenantResolver(
                sp.GetRequiredService<NavigationManager>(),
                options.QueryParameterName));
        resolvers.Add(typeof(Tenants.QueryStringTenantResolver));

        // Add strategy-specific resolvers
        switch (options.ResolutionStrategy)
        {
            case TenantResolutionStrategy.Subdomain:
                services.AddScoped<Tenants.SubdomainTenantResolver>(sp =>
                    new Tenants.SubdomainTenantResolver(
                        sp.GetRequiredService<NavigationManager>(),
                        options));
                resolvers.Add(typeof(Tenants.SubdomainTenantResolver));
                break;

            case TenantResolutionStrategy.PathSegment:
                services.AddScoped<Tenants.PathSegmentTenantResolver>(sp =>
                    new Tenants.PathSegmentTenantResolver(
                        sp.GetRequiredService<NavigationManager>(),
                        options));
                resolvers.Add(typeof(Tenants.PathSegmentTenantResolver));
                break;

            case TenantResolutionStrategy.Header:
                services.AddScoped<Tenants.HeaderTenantResolver>(sp =>
                    new Tenants.HeaderTenantResolver(
                        sp.GetRequiredService<IJSRuntime>(),
                        options.HeaderName));
                resolvers.Add(typeof(Tenants.HeaderTenantResolver));
                break;

            case TenantResolutionStrategy.Cookie:
                services.AddScoped<Tenants.CookieTenantResolver>(sp =>
                    new Tenants.CookieTenantResolver(
                        sp.GetRequiredService<IJSRuntime>(),
                        options.CookieName));
                resolvers.Add(typeof(Tenants.CookieTenantResolver));
                break;

            // UserSelection, or a strategy not listed, leaves only the storage and query-string
            // resolvers in the list.
            case TenantResolutionStrategy.UserSelection:
                // No extra resolver; the stored tenant is used
                break;
        }

        // Register composite resolver that tries all strategies
        services.AddScoped<Tenants.ITenantResolver>(sp =>
            new Tenants.CompositeTenantResolver(
                resolvers.Select(t => (Tenants.ITenantResolver)sp.GetRequiredService(t)).ToList()));
    }
}

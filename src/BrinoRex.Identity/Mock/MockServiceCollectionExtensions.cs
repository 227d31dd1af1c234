/*
 * Wires the mock identity stack into dependency injection. The options object is either built from
 * a callback or taken as given, then copied into an IdentityOptions in Mock mode. Each mock
 * service is registered under its concrete type, and its interface resolves to that same instance.
 * Shared profile, tenant and preferences services are added only when their flags are set, and the
 * admin service also needs the shared profile flag.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Preferences;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Extension methods for registering mock identity services.
/// </summary>
public static class MockServiceCollectionExtensions
{
    /// <summary>
    /// Registers mock identity services for testing and demo purposes.
    /// No external IdP required - provides simulated authentication.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Optional configuration action.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddBrinoRexIdentityMock(
        this IServiceCollection services,
        Action<MockIdentityOptions>? configure = null)
    {
        // The callback edits a fresh instance whose defaults are already set, such as the demo
        // user list and a 500 ms latency, and the overload below then registers it.
        var options = new MockIdentityOptions();
        configure?.Invoke(options);
        
        return services.AddBrinoRexIdentityMock(options);
    }
    
    /// <summary>
    /// Registers mock identity services with options.
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentityMock(
        this IServiceCollection services,
        MockIdentityOptions options)
    {
        // Register options
        services.AddSingleton(options);
        
        // Register IdentityOptions
        var identityOptions = new IdentityOptions
        {
            Mode = AuthenticationMode.Mock,
            SharedProfile = new SharedProfileOptions
            {
                Enabled = options.EnableSharedProfile,
                EnableAdmin = options.EnableSharedProfileAdmin
            },
            Preferences = new Preferences.PreferencesOptions
            {
                Enabled = options.EnablePreferences,
                ScopePath = options.PreferencesScopePath
            },
            Offline = new OfflineOptions
            {
                Enabled = options.EnableOfflineSupport,
                GracePeriod = options.OfflineGracePeriod,
                AccessLevel = options.OfflineAccessLevel
            }
        };
        // The flag values are copied at registration, so later edits to the MockIdentityOptions
        // instance do not change this IdentityOptions.
        services.AddSingleton(identityOptions);
        
        // Register as scoped
        services.AddScoped<MockCurrentUser>();
        // Resolving ICurrentUser through the concrete registration keeps one instance per scope,
        // so SetUser calls made by MockIdentityService are seen by anything that injects the
        // interface.
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<MockCurrentUser>());
        
        // Register storage (default: in-memory for mock)
        services.TryAddSingleton<IIdentityStorage, InMemoryIdentityStorage>();
        
        // Created once per scope; if DefaultUser is set, its constructor starts a login as that
        // user the first time it is resolved in a scope.
        services.AddScoped<MockIdentityService>();
        services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<MockIdentityService>());
        
        // Register shared profile services
        if (options.EnableSharedProfile)
        {
            services.AddScoped<MockSharedProfileService>();
            services.AddScoped<ISharedProfileService>(sp => sp.GetRequiredService<MockSharedProfileService>());
            
            // Register admin service if enabled
            if (options.EnableSharedProfileAdmin)
            {
                // This sits inside the shared profile branch because its constructor takes
                // MockSharedProfileService, which is registered only when EnableSharedProfile is
                // true.
                services.AddScoped<MockSharedProfileAdminService>();
                services.AddScoped<ISharedProfileAdminService>(sp => sp.GetRequiredService<MockSharedProfileAdminService>());
            }
        }
        
        // Register multi-tenant services
        if (options.EnableMultiTenant)
        {
            services.AddScoped<MockTenantContext>();
            services.AddScoped<ITenantContext>(sp => sp.GetRequiredService<MockTenantContext>());
            
            services.AddScoped<MockTenantService>();
            services.AddScoped<ITenantService>(sp => sp.GetRequiredService<MockTenantService>());
        }
        
        // Register preferences service
        if (options.EnablePreferences)
        {
            // This is a separate PreferencesOptions singleton with Enabled forced to true,
            // distinct from the instance nested in IdentityOptions above.
            var prefsOptions = new Preferences.PreferencesOptions
            {
                Enabled = true,
                ScopePath = options.PreferencesScopePath
            };
            
            services.AddSingleton(prefsOptions);
            services.AddScoped<MockUserPreferencesService>();
            services.AddScoped<IUserPreferencesService>(sp =>
            {
                var prefsService = sp.GetRequiredService<MockUserPreferencesService>();
                // Seeding runs in the interface factory, so it happens the first time
                // IUserPreferencesService is resolved in a scope, not when
                // MockUserPreferencesService is resolved directly.
                if (options.SeedDemoPreferences)
                {
                    prefsService.SeedDemoPreferences();
                }
                return prefsService;
            });
        }
        
        Console.WriteLine("[BrinoRex.Identity] Mock identity services registered.");
        return services;
    }
}

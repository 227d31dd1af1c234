using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Identity.Admin;

/// <summary>
/// Extension methods for registering Identity Admin services in DI.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Identity Admin services to the service collection.
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentityAdmin(
        this IServiceCollection services,
        Action<IdentityAdminOptions>? configure = null)
    {
        // Configure runs once, here at registration time. The same instance is then registered as
        // a singleton and captured by the storage factory below, so it should not be mutated after
        // this method returns.
        var options = new IdentityAdminOptions();
        configure?.Invoke(options);

        // Register options
        services.AddSingleton(options);

        // The demo servers are appended after configure has run. They therefore follow any servers
        // the caller added, and their ids continue that numbering.
        if (options.AddDemoServers)
        {
            // The demo Keycloak entry is marked as default and gets password auth only if both
            // DefaultAdminUsername and DefaultAdminPassword are non-empty.
            options.AddKeycloakServer("Keycloak (Demo)", options.DemoKeycloakUrl, options.DefaultRealm, true,
                    options.DefaultAdminUsername, options.DefaultAdminPassword)
                .AddSharedProfileServer("Shared Profile (Demo)", options.DemoSharedProfileUrl);
        }

        // Register configuration storage
        // Preconfigured servers are handed to the browser storage
        services.TryAddScoped<IAdminConfigStorage>(sp =>
            new BrowserAdminConfigStorage(
                sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>(),
                options.PreconfiguredServers));
        // Unlike IAdminConfigStorage, this storage receives no preconfigured servers.
        services.TryAddScoped<IServerConfigStorage>(sp =>
            new BrowserServerConfigStorage(
                sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>()));

        // Register server registry
        services.TryAddScoped<IServerRegistry>(sp =>
        {
            // HttpClient must be registered elsewhere. GetRequiredService throws when this service
            // is resolved, not at registration.
            var storage = sp.GetRequiredService<IAdminConfigStorage>();
            var httpClient = sp.GetRequiredService<HttpClient>();
            return new ServerRegistry(storage, httpClient);
        });

        // Register admin context service
        services.TryAddScoped<AdminContextService>();

        // Register the admin provider factory
        services.TryAddScoped<IAdminProviderFactory>(sp =>
        {
            var httpClient = sp.GetRequiredService<HttpClient>();
            return new AdminProviderFactory(sp, httpClient);
        });

        // Register Data Server Admin Service
        // Uses IIdentityService (optional)
        services.TryAddScoped<IDataServerAdminService>(sp =>
        {
            var httpClient = sp.GetRequiredService<HttpClient>();
            // IIdentityService is optional. GetService yields null when it is not registered, and
            // that null is passed on to DataServerAdminService.
            var identityService = sp.GetService<IIdentityService>();
            return new DataServerAdminService(httpClient, identityService);
        });

        // Register server connection tester
        services.TryAddScoped<ServerConnectionTester>(sp =>
        {
            var factory = sp.GetRequiredService<IAdminProviderFactory>();
            return new ServerConnectionTester(factory);
        });

        // Register BrinoRex client provisioner (concrete type for direct injection)
        services.TryAddScoped<BrinoRexClientProvisioner>();

        // Register BrinoRex client provisioner (interface for general use)
        services.TryAddScoped<IBrinoRexClientProvisioner>(sp =>
            sp.GetRequiredService<BrinoRexClientProvisioner>());
        // Both interfaces forward to the scoped concrete registration, so within one scope they
        // share a single provisioner instance.
        services.TryAddScoped<IBrinoRexNativeClientRedirectRepairService>(sp =>
            sp.GetRequiredService<BrinoRexClientProvisioner>());

        // This line runs once per call to this method.
        Console.WriteLine("[BrinoRex.Identity.Admin] Admin services registered.");

        return services;
    }

    /// <summary>
    /// Adds Identity Admin services with preconfigured demo servers.
    /// </summary>
    public static IServiceCollection AddBrinoRexIdentityAdminWithDemo(this IServiceCollection services)
    {
        // Demo servers are added after this delegate runs, so setting the flag here is enough.
        return services.AddBrinoRexIdentityAdmin(options =>
        {
            options.AddDemoServers = true;
        });
    }
}

/// <summary>
/// Configuration options for Identity Admin.
/// </summary>
public class IdentityAdminOptions
{
    /// <summary>
    /// Gets or sets whether to add demo servers.
    /// </summary>
    public bool AddDemoServers { get; set; }

    /// <summary>
    /// Gets or sets the demo Keycloak URL.
    /// </summary>
    public string DemoKeycloakUrl { get; set; } = "http://localhost:5088";

    /// <summary>
    /// Gets or sets the demo Shared Profile API URL.
    /// </summary>
    public string DemoSharedProfileUrl { get; set; } = "http://localhost:5100/api/profiles";

    /// <summary>
    /// Gets or sets the default realm for Keycloak.
    /// </summary>
    public string DefaultRealm { get; set; } = "brinorex";

    /// <summary>
    /// Gets or sets the default admin username for Keycloak master realm.
    /// </summary>
    public string DefaultAdminUsername { get; set; } = "admin";

    /// <summary>
    /// Gets or sets the default admin password for Keycloak master realm.
    /// </summary>
    public string DefaultAdminPassword { get; set; } = "admin";

    /// <summary>
    /// Gets the list of preconfigured servers to add on startup.
    /// </summary>
    public List<AdminServer> PreconfiguredServers { get; } = new();

    /// <summary>
    /// Adds a Keycloak server configuration.
    /// </summary>
    /// <param name="name">Display name for the server.</param>
    /// <param name="baseUrl">Base URL of the Keycloak server.</param>
    /// <param name="defaultRealm">Optional default realm to work with (for BrinoRex native client).</param>
    /// <param name="isDefault">Whether this should be the default server.</param>
    /// <param name="adminUsername">Optional Keycloak admin username (e.g., "admin").</param>
    /// <param name="adminPassword">Optional Keycloak admin password.</param>
    /// <param name="authRealm">Optional realm for admin authentication (defaults to "master").</param>
    public IdentityAdminOptions AddKeycloakServer(
        string name,
        string baseUrl,
        string? defaultRealm = null,
        bool isDefault = false,
        string? adminUsername = null,
        string? adminPassword = null,
        string? authRealm = null,
        string? proxyUrl = null)
    {
        // The id suffix is the count of all preconfigured servers plus one, not a per-type count.
        // For example, after two servers have been added, a Keycloak entry gets "keycloak-3". Ids
        // stay distinct only while entries are added through these methods and never removed.
        var server = new AdminServer
        {
            Id = $"keycloak-{PreconfiguredServers.Count + 1}",
            Name = name,
            Type = ServerType.Keycloak,
            BaseUrl = baseUrl,
            DefaultRealm = defaultRealm,
            IsDefault = isDefault,
            ProxyUrl = proxyUrl
        };

        // Add admin authentication if credentials provided
        if (!string.IsNullOrEmpty(adminUsername) && !string.IsNullOrEmpty(adminPassword))
        {
            // Auth is attached only when both the username and password are non-empty. If only one
            // is given, the server is stored without credentials.
            server.Auth = new AuthConfig
            {
                Method = AuthMethod.Password,
                Username = adminUsername,
                Password = adminPassword,
                Realm = authRealm ?? "master"
            };
        }

        PreconfiguredServers.Add(server);
        // Returning this lets the Add methods be chained.
        return this;
    }

    /// <summary>
    /// Adds a Shared Profile server configuration.
    /// </summary>
    public IdentityAdminOptions AddSharedProfileServer(string name, string baseUrl, bool isDefault = false)
    {
        // The id uses the same list-wide counter as AddKeycloakServer.
        PreconfiguredServers.Add(new AdminServer
        {
            Id = $"sharedprofile-{PreconfiguredServers.Count + 1}",
            Name = name,
            Type = ServerType.SharedProfile,
            BaseUrl = baseUrl,
            IsDefault = isDefault
        });
        return this;
    }

    /// <summary>
    /// Adds a BrinoRex App server configuration.
    /// </summary>
    public IdentityAdminOptions AddBrinoRexAppServer(string name, string baseUrl, bool isDefault = false)
    {
        PreconfiguredServers.Add(new AdminServer
        {
            Id = $"nextuiapp-{PreconfiguredServers.Count + 1}",
            Name = name,
            Type = ServerType.BrinoRexApp,
            BaseUrl = baseUrl,
            IsDefault = isDefault
        });
        return this;
    }

    /// <summary>
    /// Adds a mock server configuration for demo/development mode.
    /// </summary>
    /// <param name="name">Display name for the server (default: "Mock Server (Demo)").</param>
    /// <param name="isDefault">Whether this should be the default server.</param>
    public IdentityAdminOptions AddMockServer(string name = "Mock Server (Demo)", bool isDefault = false)
    {
        PreconfiguredServers.Add(new AdminServer
        {
            Id = $"mock-{PreconfiguredServers.Count + 1}",
            Name = name,
            Type = ServerType.Mock,
            BaseUrl = "mock://localhost",
            IsDefault = isDefault
        });
        return this;
    }

    /// <summary>
    /// Adds a Data Server configuration for User and Customer admin APIs.
    /// </summary>
    /// <param name="name">Display name for the server.</param>
    /// <param name="baseUrl">Base URL of the Data Server (e.g., "http://localhost:5100").</param>
    /// <param name="isDefault">Whether this should be the default server.</param>
    public IdentityAdminOptions AddDataServer(string name, string baseUrl, bool isDefault = false)
    {
        PreconfiguredServers.Add(new AdminServer
        {
            Id = $"dataserver-{PreconfiguredServers.Count + 1}",
            Name = name,
            Type = ServerType.DataServer,
            BaseUrl = baseUrl,
            IsDefault = isDefault
        });
        return this;
    }
}

using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// Factory for creating admin providers based on server type.
/// </summary>
public class AdminProviderFactory : IAdminProviderFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;
    /// <summary>
    /// Keyed by ServerType, so each type has one factory; a later registration for the same type
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<ServerType, Func<AdminServer, IAdminProvider>> _providerFactories = new();
    /// <summary>
    /// Static, so every AdminProviderFactory instance hands out the same built-in provider; all
    /// access goes through _builtinProviderLock.
    /// </summary>
    private static BuiltinAdminProvider? _sharedBuiltinProvider;
    private static readonly object _builtinProviderLock = new();

    public AdminProviderFactory(IServiceProvider serviceProvider, HttpClient httpClient)
    {
        _serviceProvider = serviceProvider;
        _httpClient = httpClient;
        // Null when no IIdentityService is registered; it is passed to KeycloakAdminProvider as it
        // is.
        _identityService = serviceProvider.GetService(typeof(IIdentityService)) as IIdentityService;
        // The defaults are set during construction, so any RegisterProvider call made afterwards
        // overrides them.
        RegisterDefaultProviders();
    }

    /// <summary>
    /// Creates an admin provider for the specified server.
    /// </summary>
    public IAdminProvider CreateProvider(AdminServer server)
    {
        // The lookup uses server.Type alone; a type with no entry throws NotSupportedException
        // instead of returning null.
        if (_providerFactories.TryGetValue(server.Type, out var factory))
        {
            return factory(server);
        }

        throw new NotSupportedException($"No provider available for server type: {server.Type}");
    }

    /// <summary>
    /// Checks if a provider type is available.
    /// </summary>
    public bool IsProviderAvailable(ServerType serverType) => 
        _providerFactories.ContainsKey(serverType);

    /// <summary>
    /// Registers a custom provider factory for a server type.
    /// </summary>
    public void RegisterProvider(ServerType serverType, Func<AdminServer, IAdminProvider> factory)
    {
        _providerFactories[serverType] = factory;
    }

    private void RegisterDefaultProviders()
    {
        _providerFactories[ServerType.Keycloak] = server => 
            new KeycloakAdminProvider(_httpClient, server, _identityService);

        _providerFactories[ServerType.SharedProfile] = server =>
        {
            // Resolved each time a provider is created, not at construction, so a missing
            // registration fails only when a SharedProfile server is requested.
            var profileService = _serviceProvider.GetService(typeof(ISharedProfileAdminService)) as ISharedProfileAdminService;
            if (profileService == null)
            {
                throw new InvalidOperationException("ISharedProfileAdminService is not registered. Enable SharedProfile admin service in IdentityOptions.");
            }
            return new SharedProfileAdminProvider(profileService, server);
        };

        _providerFactories[ServerType.BrinoRexApp] = server =>
            new BrinoRexAppAdminProvider(_httpClient, server);

        _providerFactories[ServerType.Mock] = server =>
        {
            // The lock ensures only one BuiltinAdminProvider is created, even when factories on
            // several threads ask for it at once.
            lock (_builtinProviderLock)
            {
                if (_sharedBuiltinProvider == null)
                {
                    var options = _serviceProvider.GetService(typeof(BuiltinIdentityOptions)) as BuiltinIdentityOptions;
                    // Only the first Mock server and the options resolved at that moment are used;
                    // every later Mock server gets this same instance. Users is null when no
                    // BuiltinIdentityOptions is registered.
                    _sharedBuiltinProvider = new BuiltinAdminProvider(server, options?.Users);
                }
                return _sharedBuiltinProvider;
            }
        };

        // DataServer shares the same backend as SharedProfile
        _providerFactories[ServerType.DataServer] = server =>
        {
            var profileService = _serviceProvider.GetService(typeof(ISharedProfileAdminService)) as ISharedProfileAdminService;
            if (profileService == null)
            {
                throw new InvalidOperationException("ISharedProfileAdminService is not registered. Enable SharedProfile admin service in IdentityOptions.");
            }
            return new SharedProfileAdminProvider(profileService, server);
        };
    }

    /// <summary>
    /// Creates a BuiltinAdminProvider directly (used when no server is registered).
    /// </summary>
    public static IAdminProvider CreateBuiltinProvider(AdminServer server)
    {
        // Always a new instance with no configured users, separate from the shared one used for
        // Mock servers.
        return new BuiltinAdminProvider(server, null);
    }
}

/// <summary>
/// Extension methods for provider factory.
/// </summary>
public static class AdminProviderExtensions
{
    /// <summary>
    /// Gets the appropriate provider for the server.
    /// </summary>
    public static IAdminProvider GetProvider(this IAdminProviderFactory factory, AdminServer server) =>
        factory.CreateProvider(server);

    /// <summary>
    /// Gets the typed admin provider for the server.
    /// </summary>
    public static KeycloakAdminProvider GetKeycloakProvider(this IAdminProviderFactory factory, AdminServer server)
    {
        // The type check runs before the cast; if a custom factory for Keycloak returns another
        // provider type, the cast throws InvalidCastException.
        if (server.Type != ServerType.Keycloak)
            throw new ArgumentException("Server must be of type Keycloak", nameof(server));
        return (KeycloakAdminProvider)factory.CreateProvider(server);
    }

    /// <summary>
    /// Gets the shared profile admin provider for the server.
    /// </summary>
    public static SharedProfileAdminProvider GetSharedProfileProvider(this IAdminProviderFactory factory, AdminServer server)
    {
        // A DataServer is rejected here even though it is also served by
        // SharedProfileAdminProvider.
        if (server.Type != ServerType.SharedProfile)
            throw new ArgumentException("Server must be of type SharedProfile", nameof(server));
        return (SharedProfileAdminProvider)factory.CreateProvider(server);
    }
}

/// <summary>
/// Represents a group in the admin console.
/// </summary>
public class AdminGroup
{
    /// <summary>
    /// Group ID.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Group name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Full path (e.g., "/parent/child").
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Parent group ID.
    /// </summary>
    public string? ParentId { get; set; }

    /// <summary>
    /// Whether this is a root group.
    /// </summary>
    public bool IsRoot => string.IsNullOrEmpty(ParentId);

    /// <summary>
    /// Number of sub-groups.
    /// </summary>
    public int SubGroupCount { get; set; }

    /// <summary>
    /// Sub-groups (if loaded).
    /// </summary>
    public List<AdminGroup> SubGroups { get; set; } = [];

    /// <summary>
    /// Roles assigned to this group.
    /// </summary>
    public List<string> Roles { get; set; } = [];

    /// <summary>
    /// Members count.
    /// </summary>
    public int MemberCount { get; set; }

    /// <summary>
    /// Whether this group has children.
    /// </summary>
    public bool HasChildren => SubGroups.Count > 0 || SubGroupCount > 0;

    /// <summary>
    /// Group attributes/metadata.
    /// </summary>
    public Dictionary<string, List<string>> Attributes { get; set; } = [];
}

/// <summary>
/// Exception thrown by admin providers.
/// </summary>
public class AdminProviderException : Exception
{
    /// <summary>
    /// HTTP status code from the response.
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// Error response from the server.
    /// </summary>
    public string? ErrorResponse { get; }

    public AdminProviderException(string message) : base(message) { }

    public AdminProviderException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// Only this constructor sets StatusCode, so exceptions built with the other constructors
    /// report false from every Is...Error property.
    /// </summary>
    public AdminProviderException(string message, System.Net.HttpStatusCode statusCode, string? errorResponse = null) 
        : base(message)
    {
        StatusCode = statusCode;
        ErrorResponse = errorResponse;
    }

    /// <summary>
    /// Whether this is an authentication error.
    /// </summary>
    public bool IsAuthenticationError => 
        StatusCode == System.Net.HttpStatusCode.Unauthorized || 
        StatusCode == System.Net.HttpStatusCode.Forbidden;

    /// <summary>
    /// Whether this is a not found error.
    /// </summary>
    public bool IsNotFoundError => StatusCode == System.Net.HttpStatusCode.NotFound;

    /// <summary>
    /// Whether this is a conflict error.
    /// </summary>
    public bool IsConflictError => StatusCode == System.Net.HttpStatusCode.Conflict;
}

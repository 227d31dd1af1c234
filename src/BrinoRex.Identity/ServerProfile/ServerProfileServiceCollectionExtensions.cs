using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Extension methods for registering server profile services with the
/// .NET dependency injection container.
/// </summary>
public static class ServerProfileServiceCollectionExtensions
{
    /// <summary>
    /// Registers the <see cref="IServerProfileService"/> in the provided service collection.
    /// </summary>
    /// <param name="services">The service collection to add the profile service to.</param>
    /// <returns>The same service collection for fluent chaining.</returns>
    public static IServiceCollection AddBrinoRexServerProfiles(
        this IServiceCollection services)
    {
        // TryAdd means an earlier IServerProfileService registration wins. IIdentityStorage and
        // HttpClient must be registered, or resolving this service throws.
        services.TryAddScoped<IServerProfileService>(sp =>
            new ServerProfileService(
                sp.GetRequiredService<IIdentityStorage>(),
                sp.GetRequiredService<HttpClient>()));

        return services;
    }
}

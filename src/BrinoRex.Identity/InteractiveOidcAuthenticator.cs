#nullable enable

using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity;

public static class InteractiveOidcServiceCollectionExtensions
{
    /// <summary>
    /// Registers the system-browser interactive OIDC authenticator.
    /// </summary>
    public static IServiceCollection AddBrinoRexSystemBrowserInteractiveOidcAuthenticator(
        this IServiceCollection services,
        Action<SystemBrowserInteractiveOidcAuthenticatorOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var authenticatorOptions = new SystemBrowserInteractiveOidcAuthenticatorOptions();
        // The callback runs once, here at registration, and that options instance is registered as
        // is.
        configure?.Invoke(authenticatorOptions);

        // AddSingleton appends rather than replaces, so calling any of these methods twice adds
        // duplicates and the last one wins.
        services.AddSingleton(authenticatorOptions);
        services.AddSingleton<SystemBrowserInteractiveOidcAuthenticator>();
        // Resolving the interface forwards to the concrete singleton, so both types share one
        // authenticator instance instead of each getting its own.
        services.AddSingleton<IInteractiveOidcAuthenticator>(sp => sp.GetRequiredService<SystemBrowserInteractiveOidcAuthenticator>());

        return services;
    }

    /// <summary>
    /// Legacy compatibility wrapper for existing users of the Windows loopback authenticator.
    /// Prefer using AddBrinoRexSystemBrowserInteractiveOidcAuthenticator in all new code.
    /// </summary>
    public static IServiceCollection AddBrinoRexWindowsInteractiveOidcAuthenticator(
        this IServiceCollection services,
        Action<SystemBrowserInteractiveOidcAuthenticatorOptions>? configure = null)
    {
        return services.AddBrinoRexSystemBrowserInteractiveOidcAuthenticator(configure);
    }

    /// <summary>
    /// Alias for the system-browser loopback authenticator.
    /// </summary>
    public static IServiceCollection AddBrinoRexLoopbackInteractiveOidcAuthenticator(
        this IServiceCollection services,
        Action<SystemBrowserInteractiveOidcAuthenticatorOptions>? configure = null)
    {
        return services.AddBrinoRexSystemBrowserInteractiveOidcAuthenticator(configure);
    }
}

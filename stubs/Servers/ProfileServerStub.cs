// Stand-in for the BrinoRex Profile server: its health endpoint.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Profile server endpoints, under <see cref="BasePath"/> (the path ServerProfileService discovers).
/// </summary>
public static class ProfileServerStub
{
    /// <summary>
    /// Base path of the profile server on the stand-in.
    /// </summary>
    public const string BasePath = "/api/profile";

    /// <summary>
    /// Maps the profile server endpoints onto <paramref name="profile"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder profile)
    {
        profile.MapGet("/health", () => Results.Json(new { status = "Healthy", server = "profile" }));
    }
}

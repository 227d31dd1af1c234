// Stand-in for the BrinoRex Shared Profile API: the profile lookup by user ids, on in-memory profiles.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Shared profile API endpoints, under <see cref="BasePath"/>.
/// </summary>
public static class SharedProfileServerStub
{
    /// <summary>
    /// Base path of the shared profile API on the stand-in.
    /// </summary>
    public const string BasePath = "/api/profiles";

    private sealed record Profile(string UserId, string? DisplayName, string? Username, string? Email, string? AvatarUrl, DateTimeOffset? UpdatedAt);

    private sealed record LookupRequest(List<string> UserIds);

    /// <summary>
    /// Maps the shared profile API endpoints onto <paramref name="profiles"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder profiles)
    {
        var store = new Dictionary<string, Profile>
        {
            ["u1"] = new("u1", "Ada", "ada", "ada@example.com", null, DateTimeOffset.UtcNow),
            ["u2"] = new("u2", "Grace", "grace", "grace@example.com", null, DateTimeOffset.UtcNow),
        };

        profiles.MapPost("/lookup", (LookupRequest request) =>
            request.UserIds.Distinct().Where(store.ContainsKey).Select(id => store[id]));
    }
}

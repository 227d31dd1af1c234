// Stand-in for the BrinoRex Profile server: its health endpoint, and the user profile API (a profile and the
// preferences of each user, kept in memory).
using System.Text.Json.Nodes;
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

        var profiles = new Dictionary<string, JsonObject>();
        var preferences = new Dictionary<string, JsonObject>();

        profile.MapGet("/users/{userId}", (string userId) =>
        {
            lock (profiles)
                return profiles.TryGetValue(userId, out var stored) ? Results.Json(stored) : Results.NotFound();
        });
        profile.MapPut("/users/{userId}", (string userId, JsonObject body) =>
        {
            body["userId"] = userId;
            lock (profiles)
                profiles[userId] = body;
            return Results.Json(body);
        });

        // Preferences: key -> { value, updatedAt }; a PUT sets the keys it carries.
        profile.MapGet("/users/{userId}/preferences", (string userId) =>
        {
            lock (preferences)
                return Results.Json(preferences.TryGetValue(userId, out var stored) ? stored : new JsonObject());
        });
        profile.MapPut("/users/{userId}/preferences", (string userId, JsonObject body) =>
        {
            lock (preferences)
            {
                if (!preferences.TryGetValue(userId, out var stored))
                    preferences[userId] = stored = new JsonObject();
                foreach (var (key, entry) in body)
                    stored[key] = entry?.DeepClone();
                return Results.Json(stored);
            }
        });
    }
}

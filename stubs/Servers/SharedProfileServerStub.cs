// Stand-in for the BrinoRex shared-profile server: the profiles users share across applications, kept in memory,
// and their lookup by user ids.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Shared-profile server endpoints, under <see cref="BasePath"/>.
/// </summary>
public static class SharedProfileServerStub
{
    /// <summary>
    /// Base path of the shared-profile server on the stand-in.
    /// </summary>
    public const string BasePath = "/api/shared-profiles";

    private sealed record LookupRequest(List<string> UserIds);

    private static readonly string[] Properties = ["displayName", "avatarUrl", "preferredLanguage", "themePreference", "timezone"];

    /// <summary>
    /// Maps the shared-profile server endpoints onto <paramref name="shared"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder shared)
    {
        var profiles = new Dictionary<string, JsonObject>();

        shared.MapGet("/", () =>
        {
            lock (profiles)
                return Results.Json(profiles.Values.ToList());
        });
        shared.MapGet("/{userId}", (string userId) =>
        {
            lock (profiles)
                return profiles.TryGetValue(userId, out var stored) ? Results.Json(stored) : Results.NotFound();
        });
        shared.MapPut("/{userId}", (string userId, JsonObject body) =>
        {
            body["userId"] = userId;
            body["updatedAt"] = DateTimeOffset.UtcNow;
            lock (profiles)
                profiles[userId] = body;
            return Results.Json(body);
        });

        // Sets the given fields (profile properties, else custom fields), making the profile when there is none.
        shared.MapPatch("/{userId}", (string userId, JsonObject body) =>
        {
            lock (profiles)
            {
                if (!profiles.TryGetValue(userId, out var stored))
                    profiles[userId] = stored = new JsonObject { ["userId"] = userId, ["customFields"] = new JsonObject() };
                foreach (var (field, value) in body)
                {
                    var property = Properties.FirstOrDefault(p => p.Equals(field, StringComparison.OrdinalIgnoreCase));
                    if (property != null)
                        stored[property] = value?.DeepClone();
                    else
                        ((JsonObject)(stored["customFields"] ??= new JsonObject()))[field] = value?.DeepClone();
                }
                stored["updatedAt"] = DateTimeOffset.UtcNow;
                return Results.Json(stored);
            }
        });

        // The stored profiles of the given user ids (the data server admin's lookup).
        shared.MapPost("/lookup", (LookupRequest request) =>
        {
            lock (profiles)
                return Results.Json(request.UserIds.Distinct().Where(profiles.ContainsKey).Select(id => profiles[id]).ToList());
        });
        shared.MapDelete("/{userId}", (string userId) =>
        {
            lock (profiles)
                return profiles.Remove(userId) ? Results.NoContent() : Results.NotFound();
        });
    }
}

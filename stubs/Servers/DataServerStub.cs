// Stand-in for the BrinoRex Data server: its health endpoint.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Data server endpoints, under <see cref="BasePath"/> (the path ServerProfileService discovers).
/// </summary>
public static class DataServerStub
{
    /// <summary>
    /// Base path of the data server on the stand-in.
    /// </summary>
    public const string BasePath = "/api/data";

    /// <summary>
    /// Maps the data server endpoints onto <paramref name="data"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder data)
    {
        data.MapGet("/health", () => Results.Json(new { status = "Healthy", server = "data" }));
    }
}

// Stand-in for the BrinoRex Auth Server (an OpenID Connect provider): its discovery document.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Auth server endpoints, under <see cref="BasePath"/>.
/// </summary>
public static class AuthServerStub
{
    /// <summary>
    /// Base path of the auth server on the stand-in.
    /// </summary>
    public const string BasePath = "/auth";

    /// <summary>
    /// Maps the auth server endpoints onto <paramref name="auth"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder auth)
    {
        auth.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = $"{request.Scheme}://{request.Host}{request.PathBase}{BasePath}";
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = $"{issuer}/protocol/openid-connect/auth",
                ["token_endpoint"] = $"{issuer}/protocol/openid-connect/token",
                ["userinfo_endpoint"] = $"{issuer}/protocol/openid-connect/userinfo",
                ["end_session_endpoint"] = $"{issuer}/protocol/openid-connect/logout",
                ["jwks_uri"] = $"{issuer}/protocol/openid-connect/certs",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            });
        });
    }
}

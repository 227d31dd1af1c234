using System.Security.Claims;
using System.Text.Json;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// The signed-in user, read from the claims of the authentication state.
/// </summary>
/// <remarks>
/// A claim the sign-in library hands over as a JSON array (roles, groups, permissions) and a claim type that
/// occurs more than once are both read as lists. Roles come from the roles claim and "realm_roles", client
/// roles from "{clientId}_roles".
/// </remarks>
public class CurrentUser : ICurrentUser
{
    /// <summary>
    /// Roles are read from this claim as well as from the configured roles claim.
    /// </summary>
    private const string RealmRolesClaimName = "realm_roles";

    private readonly AuthorizationOptions _authorization;
    private readonly Dictionary<string, string> _claims = new();
    private readonly List<string> _roles = new();
    private readonly List<string> _groups = new();
    private readonly List<string> _permissions = new();
    private ClaimsPrincipal? _principal;

    /// <summary>
    /// Creates a signed-out user that reads roles, groups and permissions under the configured claim names.
    /// </summary>
    public CurrentUser(IdentityOptions options)
    {
        // The options object is kept by reference. Later changes to its claim names apply, but
        // assigning a new Authorization object does not.
        _authorization = options.Authorization;
    }

    /// <inheritdoc />
    public bool IsAuthenticated => _principal?.Identity?.IsAuthenticated == true;

    /// <inheritdoc />
    public string? UserId => Claim("sub");

    /// <inheritdoc />
    public string? DisplayName => Claim("name") ?? _principal?.Identity?.Name;

    /// <inheritdoc />
    public string? Email => Claim("email");

    /// <inheritdoc />
    public string? AvatarUrl => Claim("picture");

    /// <inheritdoc />
    public IReadOnlyList<string> Roles => _roles;

    /// <inheritdoc />
    public IReadOnlyList<string> Groups => _groups;

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Claims => _claims;

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public bool IsInRole(string role) =>
        _roles.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool IsInGroup(string group)
    {
        if (string.IsNullOrEmpty(group))
            return false;

        var normalized = group.StartsWith("/") ? group : "/" + group;
        foreach (var g in _groups)
        {
            var gn = g.StartsWith("/") ? g : "/" + g;
            if (string.Equals(gn, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
            if (gn.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <inheritdoc />
    public bool HasPermission(string permission)
    {
        if (_permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return true;

        // "data:*" grants "data:read"
        var parts = permission.Split(':');
        if (parts.Length > 1 && _permissions.Contains(parts[0] + ":*", StringComparer.OrdinalIgnoreCase))
            return true;

        return _permissions.Contains("*", StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetClientRoles(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return Array.Empty<string>();

        // Client roles come from a claim named after the client: client "web" reads "web_roles".
        return Values($"{clientId}_roles");
    }

    /// <inheritdoc />
    public bool HasClientRole(string clientId, string role)
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(role))
            return false;

        return GetClientRoles(clientId).Contains(role, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the user from <paramref name="principal"/> (signed out when it is null or not authenticated);
    /// raises <see cref="Changed"/> when it is another principal than before.
    /// </summary>
    public void SetUser(ClaimsPrincipal? principal)
    {
        // The same principal instance is not re-read and raises no Changed, even if its claims
        // changed in place.
        if (ReferenceEquals(principal, _principal))
            return;

        _principal = principal;
        _claims.Clear();
        _roles.Clear();
        _groups.Clear();
        _permissions.Clear();

        // IsAuthenticated reads the new _principal, so this check must follow the assignment
        // above.
        if (IsAuthenticated)
        {
            foreach (var type in principal!.Claims.Select(c => c.Type).Distinct())
            {
                var values = principal.FindAll(type).Select(c => c.Value).ToList();
                // A claim type that occurs more than once is kept as a JSON array string. Values
                // "a" and "b" become ["a","b"]; a single value is kept as it is.
                _claims[type] = values.Count == 1 ? values[0] : JsonSerializer.Serialize(values);
            }

            // Union drops exact duplicates, so a role in both claims is listed once.
            _roles.AddRange(Values(_authorization.RolesClaimName).Union(Values(RealmRolesClaimName)));
            _groups.AddRange(Values(_authorization.GroupsClaimName));
            _permissions.AddRange(Values(_authorization.PermissionsClaimName));
        }

        // Changed is also raised when the user signs out or the principal is unauthenticated.
        Changed?.Invoke();
    }

    /// <summary>
    /// The values of a claim: the items of a JSON array, else the value itself.
    /// </summary>
    internal static IEnumerable<string> ReadList(string value)
    {
        // A value that starts with "[" but is not a JSON array of strings, such as "[admin]" or
        // "[1,2]", is kept as one item.
        if (value.StartsWith("["))
        {
            try
            {
                return JsonSerializer.Deserialize<string[]>(value) ?? Array.Empty<string>();
            }
            catch (JsonException)
            {
            }
        }
        return new[] { value };
    }

    /// <summary>
    /// Only the first value of a repeated claim is returned.
    /// </summary>
    private string? Claim(string type) => IsAuthenticated ? _principal!.FindFirst(type)?.Value : null;

    /// <summary>
    /// Each claim is flattened: "[\"a\",\"b\"]" plus a second "c" claim gives a, b, c. Distinct is
    /// case-sensitive, while IsInRole compares ignoring case.
    /// </summary>
    private IReadOnlyList<string> Values(string type) =>
        IsAuthenticated
            ? _principal!.FindAll(type).SelectMany(c => ReadList(c.Value)).Distinct().ToList()
            : Array.Empty<string>();
}

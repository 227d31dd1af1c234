/*
 * Caches one shared profile for the signed-in user and reconciles it with a remote server,
 * exchanging only the configured synced fields. Reads go through GetSharedProfileAsync, which
 * syncs first whenever the cache belongs to another user or is empty. Updates change the cache at
 * once, raise ProfileChanged, and then PATCH the synced keys. SyncFromServerAsync decides which
 * side wins, pushes the local copy if it wins, then copies the server's synced values into the
 * cache. FieldName, ReadField and ApplyField map aliases to server names and to SharedProfile
 * properties, with unknown names falling to CustomFields.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Preferences;

namespace BrinoRex.Identity;

/// <summary>
/// The signed-in user's shared profile, synced with the shared-profile server at
/// <see cref="SharedProfileOptions.ApiEndpoint"/> (<c>GET</c>/<c>PATCH {endpoint}/{userId}</c>).
/// Only the fields named in <see cref="SharedProfileOptions.SyncFields"/> go to and come from the server
/// ("Preferences" names the preference fields); the others stay in this application.
/// </summary>
public class SharedProfileService : ISharedProfileService
{
    private readonly SharedProfileOptions _options;
    private readonly IIdentityService _identityService;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The cached profile; it outlives sign-ins and is checked against the current user ID before
    /// use.
    /// </summary>
    private SharedProfile? _profile;

    public SharedProfileService(IdentityOptions options, IIdentityService identityService, HttpClient httpClient)
    {
        _options = options.SharedProfile ?? new SharedProfileOptions();
        _identityService = identityService;
        _httpClient = httpClient;

        // Only with SyncOnLogin does a login start SyncFromServerAsync, through OnUserLoggedIn.
        if (_options.SyncOnLogin)
            _identityService.UserLoggedIn += OnUserLoggedIn;
    }

    public bool IsEnabled => _options.Enabled;

    public event Action<SharedProfile>? ProfileChanged;

    public async Task<SharedProfile?> GetSharedProfileAsync()
    {
        var user = _identityService.CurrentUser;
        if (!IsEnabled || !user.IsAuthenticated || user.UserId == null)
            return null;

        // An empty cache or one for another user triggers a full sync; an HTTP failure there
        // reaches the caller.
        if (_profile?.UserId != user.UserId)
            await SyncFromServerAsync();
        return _profile;
    }

    /// <summary>
    /// Applies <paramref name="updates"/> here and sends the synced ones to the server. When the server is
    /// unreachable the local copy stays newer and goes up on the next <see cref="SyncFromServerAsync"/>.
    /// </summary>
    public async Task UpdateSharedProfileAsync(IDictionary<string, object?> updates)
    {
        var profile = await GetSharedProfileAsync();
        if (profile == null)
            return;

        // Each key is normalized through FieldName, so "theme" and "ThemePreference" both set
        // ThemePreference; an unknown key lands in CustomFields.
        foreach (var (field, value) in updates)
            ApplyField(profile, FieldName(field), value);
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        // Listeners hear the change before the server call, so they run even if the PATCH then
        // fails.
        ProfileChanged?.Invoke(profile);

        // Only keys in the synced set go up; with SyncFields ["Preferences"], an update of theme
        // and nickname patches only the theme preference and keeps nickname local.
        var synced = updates.Keys.Select(FieldName).Where(IsSynced).ToList();
        if (synced.Count == 0)
            return;
        try
        {
            // Taking the server's timestamp makes the local copy no newer than the server, so the
            // next sync does not push it again.
            var server = await PatchAsync(profile, synced);
            profile.UpdatedAt = server.UpdatedAt;
            profile.Version = server.Version;
        }
        catch (HttpRequestException)
        {
            // Server unreachable: the newer local copy wins on the next sync.
        }
    }

    public Task UpdateFieldAsync(string field, object? value)
        => UpdateSharedProfileAsync(new Dictionary<string, object?> { [field] = value });

    /// <summary>
    /// Settles the local copy with the server's by <see cref="SharedProfileOptions.ConflictResolution"/>: the
    /// losing side takes the winner's synced fields. Raises <see cref="ProfileChanged"/>.
    /// </summary>
    public async Task SyncFromServerAsync()
    {
        var user = _identityService.CurrentUser;
        if (!IsEnabled || !user.IsAuthenticated || user.UserId == null)
            return;

        var userId = user.UserId;
        // A profile cached for a different user is ignored, never sent up.
        var local = _profile?.UserId == userId ? _profile : null;
        var server = await GetAsync(userId);

        // With no local copy, a profile seeded from the signed-in user's name and avatar is used;
        // it is never pushed and only takes server values if the server has a profile.
        var profile = local ?? new SharedProfile
        {
            UserId = userId,
            DisplayName = user.DisplayName,
            AvatarUrl = user.AvatarUrl
        };
        var synced = SyncedFieldNames().ToList();
        // The local copy is pushed when the server has none, or under LastWriteWins when it is
        // later, e.g. local 10:05 against server 10:00; the patch response then becomes the server
        // copy. Under any other resolution an existing server copy wins.
        if (local != null && (server == null || LocalWins(local, server)))
            server = await PatchAsync(local, synced);
        if (server != null)
        {
            // Only synced fields are overwritten; other local fields are kept as they were.
            foreach (var field in synced)
                ApplyField(profile, field, ReadField(server, field));
            profile.UpdatedAt = server.UpdatedAt;
            profile.Version = server.Version;
        }

        // The cache is replaced only after the network calls succeed; a thrown
        // HttpRequestException leaves the old cache and raises no event.
        _profile = profile;
        ProfileChanged?.Invoke(profile);
    }

    public T? GetField<T>(string field, T? defaultValue = default)
    {
        var profile = _profile;
        // Returns the default when nothing is cached or the cache belongs to another user; it
        // never fetches.
        if (profile == null || profile.UserId != _identityService.CurrentUser.UserId)
            return defaultValue;

        // A value already of type T is returned directly; a JsonElement is deserialized with web
        // (camel-case) options and throws on a mismatched shape; null or any other type yields the
        // default.
        return ReadField(profile, FieldName(field)) switch
        {
            T typed => typed,
            JsonElement element => element.Deserialize<T>(JsonSerializerOptions.Web),
            _ => defaultValue
        };
    }

    /// <summary>
    /// The name the server knows a field by: the <see cref="SharedProfile"/> property (camel case) for its
    /// aliases, else the custom field name as given.
    /// </summary>
    internal static string FieldName(string field) => field.ToLowerInvariant() switch
    {
        "avatar" or "avatarurl" => "avatarUrl",
        "displayname" => "displayName",
        "preferredlanguage" or "language" => PreferenceFields.PreferredLanguage,
        "themepreference" or "theme" => PreferenceFields.ThemePreference,
        "timezone" => "timezone",
        _ => field
    };

    /// <summary>
    /// Local wins only under LastWriteWins with a strictly later time; equal timestamps go to the
    /// server.
    /// </summary>
    private bool LocalWins(SharedProfile local, SharedProfile server) =>
        _options.ConflictResolution == ConflictResolution.LastWriteWins && local.UpdatedAt > server.UpdatedAt;

    /// <summary>
    /// The pseudo-field "Preferences" expands to both preference names; other entries go through
    /// FieldName so aliases in the options match the names used in updates.
    /// </summary>
    private IEnumerable<string> SyncedFieldNames() => _options.SyncFields.SelectMany(field =>
        field.Equals("Preferences", StringComparison.OrdinalIgnoreCase)
            ? new[] { PreferenceFields.PreferredLanguage, PreferenceFields.ThemePreference }
            : new[] { FieldName(field) });

    /// <summary>
    /// Recomputed on each call, so the set always reflects the current SyncFields.
    /// </summary>
    private bool IsSynced(string fieldName) => SyncedFieldNames().Contains(fieldName);

    private async Task<SharedProfile?> GetAsync(string userId)
    {
        using var response = await _httpClient.GetAsync(ProfileUrl(userId));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SharedProfile>();
    }

    private async Task<SharedProfile> PatchAsync(SharedProfile profile, IEnumerable<string> fields)
    {
        // The body maps each server field name to its current value, nulls included; duplicate
        // names, e.g. SyncFields listing both "theme" and "Preferences", make ToDictionary throw
        // ArgumentException.
        var body = fields.ToDictionary(f => f, f => ReadField(profile, f));
        using var response = await _httpClient.PatchAsJsonAsync(ProfileUrl(profile.UserId), body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<SharedProfile>())!;
    }

    private string ProfileUrl(string userId) => $"{_options.ApiEndpoint?.TrimEnd('/')}/{Uri.EscapeDataString(userId)}";

    private static object? ReadField(SharedProfile profile, string fieldName) => fieldName switch
    {
        "avatarUrl" => profile.AvatarUrl,
        "displayName" => profile.DisplayName,
        PreferenceFields.PreferredLanguage => profile.PreferredLanguage,
        PreferenceFields.ThemePreference => profile.ThemePreference,
        "timezone" => profile.Timezone,
        _ => profile.CustomFields.TryGetValue(fieldName, out var custom) ? custom : null
    };

    private static void ApplyField(SharedProfile profile, string fieldName, object? value)
    {
        // A JSON null becomes a real null; any other value becomes text through ToString, which
        // for a JSON string element gives its plain value.
        var text = value is JsonElement { ValueKind: JsonValueKind.Null } ? null : value?.ToString();
        switch (fieldName)
        {
            case "avatarUrl": profile.AvatarUrl = text; break;
            case "displayName": profile.DisplayName = text; break;
            case PreferenceFields.PreferredLanguage: profile.PreferredLanguage = text; break;
            case PreferenceFields.ThemePreference: profile.ThemePreference = text; break;
            case "timezone": profile.Timezone = text; break;
            // Custom fields keep the original object rather than its text form.
            default: profile.CustomFields[fieldName] = value; break;
        }
    }

    private void OnUserLoggedIn(ICurrentUser user)
    {
        // The sync is started without being awaited, so its exceptions do not reach the login
        // event.
        _ = SyncFromServerAsync();
    }
}

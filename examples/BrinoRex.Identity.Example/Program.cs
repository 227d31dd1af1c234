// BrinoRex.Identity example: the Mock demo identity wired as an app would wire it.
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Authorization;
using BrinoRex.Identity.Mock;
using BrinoRex.Identity.Preferences;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
services.AddBrinoRexIdentityMock(options => options.SimulateLatency = false);
// GetService, not GetRequiredService, makes the tenant context optional: null is passed when none
// is registered.
services.AddScoped(sp => new AuthorizationService(
    sp.GetRequiredService<IdentityOptions>(), tenantContext: sp.GetService<ITenantContext>()));

using var provider = services.BuildServiceProvider();
// Services come from this scope so scoped registrations share one instance for the run; the scope
// is disposed, then the provider, when the program ends.
using var scope = provider.CreateScope();
var sp = scope.ServiceProvider;

var identity = sp.GetRequiredService<MockIdentityService>();
await identity.InitializeAsync();
await identity.LoginAsAsync("demo-multi");
// Resolved once and kept; the same object is read again after logout below.
var user = sp.GetRequiredService<ICurrentUser>();
Console.WriteLine($"Signed in: {user.DisplayName} ({user.UserId}), roles: {string.Join(", ", user.Roles)}");

var tenants = sp.GetRequiredService<ITenantContext>();
Console.WriteLine($"Tenants: {string.Join(", ", tenants.Memberships.Select(m => m.Tenant.TenantId))}");
// [^1] picks the last membership; with no memberships the index is out of range and this throws.
var target = tenants.Memberships[^1].Tenant.TenantId;
await tenants.SwitchTenantAsync(target);
Console.WriteLine($"Switched to tenant: {tenants.CurrentTenant?.DisplayName} ({tenants.CurrentTenantId})");

var preferences = sp.GetRequiredService<IUserPreferencesService>();
Console.WriteLine($"Theme before: {(await preferences.GetPreferencesAsync()).ThemePreference}");
await preferences.UpdateFieldAsync("themePreference", "light");
Console.WriteLine($"Theme after:  {(await preferences.GetPreferencesAsync()).ThemePreference}");

var authorization = sp.GetRequiredService<AuthorizationService>();
foreach (var action in new[] { "read", "delete" })
{
    var allowed = await authorization.AuthorizeAsync(user, new Report(), action);
    // The failure reason is fetched only when the call returned false, right after it.
    Console.WriteLine($"May {action} a report: {allowed}{(allowed ? "" : $" ({authorization.GetLastFailureReason()})")}");
}

await identity.LogoutAsync();
// A null UserId prints as (none).
Console.WriteLine($"Signed out; current user: {user.UserId ?? "(none)"}");

record Report;

/*
 * Tests the ABAC service, the RBAC and hybrid AuthorizationService, and their policy types against
 * the built-in demo users. User wraps a BuiltinUser, or null for an anonymous caller, in a
 * BuiltinCurrentUser, and Options chooses the permission model. The tests cover policy builder
 * conditions, standalone policy classes, combining algorithms, fallback when no policies exist,
 * named policies and tenant-scoped permissions. After each decision GetLastFailureReason describes
 * the most recent denial and is null after a permit, so it must be read right after the call it
 * explains.
 */
using BrinoRex.Identity;
using BrinoRex.Identity.Authorization;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Identity.Tests;

public class AuthorizationTests
{
    /// <summary>
    /// OwnerId feeds ownership checks, Email feeds attribute matching and Department feeds the
    /// delegate policy. The type name "Document" is the resource name policies are registered
    /// under.
    /// </summary>
    public record Document(string OwnerId, string Department, string Email);

    /// <summary>
    /// Passing null leaves the current user unauthenticated.
    /// </summary>
    private static BuiltinCurrentUser User(BuiltinUser? user)
    {
        var current = new BuiltinCurrentUser();
        current.SetUser(user);
        return current;
    }

    private static IdentityOptions Options(PermissionModel model) =>
        new() { Authorization = new AuthorizationOptions { Model = model } };

    [Fact]
    public async Task Abac_policy_from_builder_permits_owner_and_denies_others_with_reason()
    {
        // Conditions are numbered in the order they are added: the role check is #1 and ownership
        // is #2.
        var provider = new InMemoryAbacPolicyProvider()
            .AddPolicyForResource("Document", "edit",
                AbacPolicyBuilder.Create("owner-edit").RequireRole("admin").RequireOwnership());
        var service = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider);
        var admin = User(DemoUsers.Admin);

        Assert.True(await service.AuthorizeAsync(admin, new Document("demo-admin", "IT", ""), "edit"));
        Assert.False(await service.AuthorizeAsync(admin, new Document("someone", "IT", ""), "edit"));
        // The admin has the role but does not own the document, so condition #2 is the one
        // reported.
        Assert.Equal("Policy 'owner-edit' condition #2 failed", service.GetLastFailureReason());

        // The authentication check comes before any policy, so an anonymous user is denied with
        // that reason.
        Assert.False(await service.AuthorizeAsync(User(null), new Document("demo-admin", "IT", ""), "edit"));
        Assert.Equal("User is not authenticated", service.GetLastFailureReason());
    }

    [Fact]
    public async Task Ownership_and_attribute_match_deny_when_both_sides_are_missing()
    {
        var anonymous = User(null);
        // Both the owner and the email are null, and the anonymous user has no id or claims. A
        // missing value on both sides must not count as a match.
        var orphan = new Document(null!, "", null!);

        Assert.False(AbacPolicyBuilder.Create("own").RequireOwnership().Build().Evaluate(anonymous, orphan, null));
        Assert.False(AbacPolicyBuilder.Create("match").RequireAttributeMatch("Email", "Claims.email").Build()
            .Evaluate(anonymous, orphan, null));
        Assert.False(new ResourceOwnerPolicy().Evaluate(anonymous, orphan, null));
        Assert.False(new AttributeMatchPolicy("Email", "Claims.email").Evaluate(anonymous, orphan, null));
        var owner = await new PolicyBuilder().WithName("owner").RequireOwnership().Build()
            .EvaluateAsync(new AuthorizationContext { User = anonymous, Resource = orphan });
        Assert.Equal("User is not the resource owner", owner.FailureReason);
    }

    [Theory]
    [InlineData("any-permission", "demo-admin", true)]   // "*" covers every permission
    [InlineData("any-permission", "demo-user", false)]
    [InlineData("engineering", "demo-dev", true)]        // "/Engineering" covers "/Engineering/Frontend"
    [InlineData("engineering", "demo-user", false)]
    [InlineData("claim", "demo-user", true)]
    [InlineData("claim", "demo-dev", false)]
    [InlineData("web-channel", "demo-user", true)]
    [InlineData("mobile-channel", "demo-user", false)]
    [InlineData("disabled", "demo-admin", false)]
    [InlineData("missing", "demo-admin", false)]
    public async Task Abac_builder_conditions_by_policy_name(string policy, string userId, bool expected)
    {
        // Each policy is registered under its own name and selected by name. "disabled" exists but
        // is switched off, and "missing" was never added, so both deny even the admin.
        var provider = new InMemoryAbacPolicyProvider()
            .AddPolicy(AbacPolicyBuilder.Create("any-permission").RequirePermission("reports:export"))
            .AddPolicy(AbacPolicyBuilder.Create("engineering").RequireGroup("/Engineering"))
            .AddPolicy(AbacPolicyBuilder.Create("claim").RequireClaim("email", "user@demo.brinorex.com"))
            .AddPolicy(AbacPolicyBuilder.Create("web-channel").RequireContextValue("channel", "web"))
            .AddPolicy(AbacPolicyBuilder.Create("mobile-channel").RequireContextValue("channel", "mobile"))
            .AddPolicy(AbacPolicyBuilder.Create("disabled").Enabled(false));
        var service = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider);

        // The context supplies channel "web", so the web-channel policy passes and the
        // mobile-channel policy fails for the same user.
        var allowed = await service.AuthorizeByPolicyAsync(User(DemoUsers.GetById(userId)), policy,
            new Dictionary<string, object> { ["channel"] = "web" });

        Assert.Equal(expected, allowed);
        // The failure reason is null exactly when access is allowed.
        Assert.Equal(expected, service.GetLastFailureReason() is null);
    }

    /// <summary>
    /// Each row gives a user id, a policy and the expected decision for the document used in the
    /// next test. Without requireAll one match is enough, and with it all are needed. An empty day
    /// list in TimeBasedPolicy allows no day, so even the full time range denies.
    /// </summary>
    public static TheoryData<string, IAbacPolicy, bool> PolicyClasses() => new()
    {
        { "demo-dev", new RequireRolePolicy(new[] { "admin", "user" }), true },
        { "demo-dev", new RequireRolePolicy(new[] { "admin", "user" }, requireAll: true), false },
        { "demo-dev", new RequirePermissionPolicy(new[] { "read", "write" }, requireAll: true), true },
        { "demo-dev", new RequirePermissionPolicy(new[] { "delete" }), false },
        { "demo-dev", new RequireGroupPolicy(new[] { "/Engineering" }), true },
        { "demo-user", new RequireGroupPolicy(new[] { "/Engineering", "/Sales/North" }, requireAll: true), false },
        { "demo-dev", new ResourceOwnerPolicy(), true },
        { "demo-user", new ResourceOwnerPolicy(), false },
        { "demo-dev", new ResourceOwnerPolicy("Department"), false },
        { "demo-dev", new AttributeMatchPolicy("Email", "Email"), true },
        { "demo-user", new AttributeMatchPolicy("Email", "Email"), false },
        { "demo-dev", new TimeBasedPolicy(TimeOnly.MinValue, TimeOnly.MaxValue), true },
        { "demo-dev", new TimeBasedPolicy(TimeOnly.MinValue, TimeOnly.MaxValue, Array.Empty<DayOfWeek>()), false },
        { "demo-dev", new CompositePolicy("and", new IAbacPolicy[] { new RequireRolePolicy(new[] { "user" }), new ResourceOwnerPolicy() }), true },
        { "demo-user", new CompositePolicy("and", new IAbacPolicy[] { new RequireRolePolicy(new[] { "user" }), new ResourceOwnerPolicy() }), false },
        { "demo-user", new CompositePolicy("or", new IAbacPolicy[] { new RequireRolePolicy(new[] { "admin" }), new RequireRolePolicy(new[] { "user" }) }, requireAll: false), true },
        { "demo-dev", new DelegateAbacPolicy("dept", (u, r, _) => r is Document d && d.Department == "Frontend" && u.IsInGroup("/Engineering")), true },
    };

    [Theory]
    [MemberData(nameof(PolicyClasses))]
    public async Task Abac_policy_classes_decide_on_user_and_resource(string userId, IAbacPolicy policy, bool expected)
    {
        var provider = new InMemoryAbacPolicyProvider();
        // The "*" action makes the policy apply to "view".
        provider.AddPolicyForResource("Document", "*", policy);
        var service = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider);
        // demo-dev owns this document and it sits in "Frontend", so ownership and the delegate
        // pass for demo-dev but not for demo-user.
        var doc = new Document("demo-dev", "Frontend", "dev@demo.brinorex.com");

        Assert.Equal(expected, await service.AuthorizeAsync(User(DemoUsers.GetById(userId)), doc, "view"));
        if (!expected)
            Assert.False(string.IsNullOrEmpty(service.GetLastFailureReason()));
    }

    [Theory]
    [InlineData("deny-overrides", false)]
    [InlineData("permit-overrides", true)]
    [InlineData("first-applicable", true)]
    [InlineData("all-permit", false)]
    public async Task Abac_combining_algorithms_settle_permit_and_deny(string algorithm, bool expected)
    {
        // The standard user has role "user" but not "admin", so "admins" denies and "users"
        // permits. Deny-overrides and all-permit therefore deny, permit-overrides permits, and
        // first-applicable permits with the priority-10 "users" policy in place.
        IAbacPolicyCombiningAlgorithm combining = algorithm switch
        {
            "deny-overrides" => new DenyOverridesCombiningAlgorithm(),
            "permit-overrides" => new PermitOverridesCombiningAlgorithm(),
            "first-applicable" => new FirstApplicableCombiningAlgorithm(),
            _ => new AllPermitCombiningAlgorithm()
        };
        var provider = new InMemoryAbacPolicyProvider()
            .AddPolicyForResource("Document", "view", AbacPolicyBuilder.Create("admins").RequireRole("admin"))
            .AddPolicyForResource("Document", "view", AbacPolicyBuilder.Create("users").RequireRole("user").WithPriority(10));
        var service = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider, combiningAlgorithm: combining);

        Assert.Equal(expected, await service.AuthorizeAsync(User(DemoUsers.StandardUser), new Document("x", "", ""), "view"));
    }

    [Fact]
    public async Task Abac_policy_that_throws_is_denied_as_indeterminate()
    {
        var provider = new InMemoryAbacPolicyProvider();
        // The thrown exception is caught, the request is denied, and its message goes into the
        // failure reason.
        provider.AddPolicyForResource("Document", "view",
            new DelegateAbacPolicy("broken", (_, _, _) => throw new InvalidOperationException("boom")));
        var service = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider);

        Assert.False(await service.AuthorizeAsync(User(DemoUsers.Admin), new Document("x", "", ""), "view"));
        Assert.Equal("Policy evaluation error: boom", service.GetLastFailureReason());
    }

    [Fact]
    public async Task Abac_without_policies_falls_back_to_rbac_only_in_hybrid()
    {
        var provider = new InMemoryAbacPolicyProvider();
        // Both services share one empty provider. Only hybrid falls back to RBAC; pure ABAC denies
        // when no policy exists.
        var hybrid = new AbacAuthorizationService(Options(PermissionModel.Hybrid), provider);
        var abac = new AbacAuthorizationService(Options(PermissionModel.ABAC), provider);
        var user = User(DemoUsers.StandardUser);

        Assert.True(await hybrid.AuthorizeAsync(user, new Document("x", "", ""), "read"));
        Assert.False(await hybrid.AuthorizeAsync(user, new Document("x", "", ""), "delete"));
        // The permission name is the lowercased type name and the action joined by a colon:
        // Document and "delete" give "document:delete".
        Assert.Equal("User lacks permission 'document:delete' or required role for action 'delete'", hybrid.GetLastFailureReason());
        Assert.False(await abac.AuthorizeAsync(user, new Document("x", "", ""), "read"));
        Assert.Equal("No ABAC policies defined for Document:read", abac.GetLastFailureReason());
    }

    [Fact]
    public async Task Rbac_decides_from_permissions_and_role_mapping()
    {
        // There is no policy provider, so decisions come from the user's permissions and the role
        // mapping. The admin is allowed even an arbitrary action such as "purge".
        var service = new AuthorizationService(Options(PermissionModel.RBAC));
        var doc = new Document("x", "", "");

        Assert.True(await service.AuthorizeAsync(User(DemoUsers.Admin), doc, "purge"));
        Assert.True(await service.AuthorizeAsync(User(DemoUsers.StandardUser), doc, "view"));
        Assert.False(await service.AuthorizeAsync(User(DemoUsers.StandardUser), doc, "edit"));
        Assert.Equal("User lacks permission 'document:edit' or required role for action 'edit'", service.GetLastFailureReason());
        Assert.False(await service.AuthorizeAsync(User(null), doc, "view"));
        Assert.Equal("User is not authenticated", service.GetLastFailureReason());
    }

    [Fact]
    public async Task Named_policies_from_policy_builder()
    {
        var provider = new InMemoryPolicyProvider();
        // RequireRole with several roles passes on any one of them, as the failure message shows.
        provider.AddPolicy(provider.CreatePolicy("editors").RequireAuthenticated().RequireRole("admin", "editor"));
        provider.AddPolicy(provider.CreatePolicy("exporters").RequirePermission("reports:export"));
        provider.AddPolicy(provider.CreatePolicy("engineers")
            .Require(ctx => ctx.User.IsInGroup("/Engineering"), "Engineers only"));
        var service = new AuthorizationService(Options(PermissionModel.RBAC), provider);

        Assert.True(await service.AuthorizeAsync(User(DemoUsers.Admin), "editors"));
        Assert.False(await service.AuthorizeAsync(User(DemoUsers.StandardUser), "editors"));
        Assert.Equal("User must have one of roles: admin, editor", service.GetLastFailureReason());
        Assert.True(await service.AuthorizeAsync(User(DemoUsers.Admin), "exporters"));
        Assert.False(await service.AuthorizeAsync(User(DemoUsers.StandardUser), "exporters"));
        Assert.True(await service.AuthorizeAsync(User(DemoUsers.Developer), "engineers"));
        Assert.False(await service.AuthorizeAsync(User(DemoUsers.StandardUser), "engineers"));
        Assert.Equal("Engineers only", service.GetLastFailureReason());
        // An unregistered policy name denies and names the policy in the reason.
        Assert.False(await service.AuthorizeAsync(User(DemoUsers.Admin), "unknown"));
        Assert.Equal("Policy 'unknown' not found", service.GetLastFailureReason());
    }

    [Fact]
    public async Task Abac_model_requires_every_resource_policy_and_hybrid_needs_one()
    {
        var provider = new InMemoryPolicyProvider();
        // In the ABAC model every policy matching the request must pass: "edit" on Document
        // matches both "owner" and the "*" policy "users".
        provider.AddResourcePolicy("Document", "edit", new PolicyBuilder().WithName("owner").RequireOwnership().Build());
        provider.AddResourcePolicy("Document", "*", new PolicyBuilder().WithName("users").RequireRole("user").Build());
        var abac = new AuthorizationService(Options(PermissionModel.ABAC), provider);
        var hybrid = new AuthorizationService(Options(PermissionModel.Hybrid), provider);
        var user = User(DemoUsers.StandardUser);

        Assert.True(await abac.AuthorizeAsync(user, new Document("demo-user", "", ""), "edit"));
        Assert.False(await abac.AuthorizeAsync(user, new Document("other", "", ""), "edit"));
        Assert.Equal("User is not the resource owner", abac.GetLastFailureReason());
        // A string resource has no registered policies, so it is denied, with the type name
        // "String" in the reason.
        Assert.False(await abac.AuthorizeAsync(user, "text", "edit"));
        Assert.Equal("No policies defined for String:edit", abac.GetLastFailureReason());

        // RBAC denies "edit" to a plain user; the "users" policy lets hybrid through
        Assert.True(await hybrid.AuthorizeAsync(user, new Document("other", "", ""), "edit"));
        // A guest lacks the "user" role for the "*" policy and RBAC refuses "delete", so hybrid
        // denies even the owner.
        Assert.False(await hybrid.AuthorizeAsync(User(new BuiltinUser { UserId = "u", Roles = new() { "guest" } }), new Document("u", "", ""), "delete"));
    }

    [Fact]
    public async Task Rbac_uses_tenant_scoped_permissions_of_the_current_tenant()
    {
        var options = new BuiltinIdentityOptions();
        // The identity service and tenant context share one options object; "demo-multi" belongs
        // to more than one tenant.
        var identity = new BuiltinIdentityService(options, new BuiltinCurrentUser());
        var tenants = new BuiltinTenantContext(options, identity);
        await identity.LoginAsAsync("demo-multi");
        // Passing the tenant context makes RBAC check the permissions the user holds in the
        // current tenant.
        var service = new AuthorizationService(Options(PermissionModel.RBAC), tenantContext: tenants);
        var doc = new Document("x", "", "");

        Assert.Equal("org-alpha", tenants.CurrentTenantId);      // owner: every permission
        Assert.True(await service.AuthorizeAsync(identity.CurrentUser, doc, "delete"));

        // Switching tenants changes the decision without logging in again.
        await tenants.SwitchTenantAsync("org-gamma");             // viewer
        Assert.False(await service.AuthorizeAsync(identity.CurrentUser, doc, "delete"));
    }
}

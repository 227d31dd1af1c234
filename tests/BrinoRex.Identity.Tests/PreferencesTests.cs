/*
 * These tests cover three preference services: app-wide preferences, per-user preferences tied to
 * the signed-in identity, and a fully resolved service that stacks system defaults, then app
 * values, then user values. Every test builds fresh services through the two helpers, so no state
 * carries over between tests. The user service and the fully resolved service share one builtin
 * identity's CurrentUser, so signing in, switching user or logging out changes what they read and
 * write. The theories fix the path rules: paths are lower-cased, given a leading slash, stripped
 * of a trailing slash, and compared by whole segments.
 */
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Mock;
using BrinoRex.Identity.Preferences;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Tests;

public class PreferencesTests
{
    // AllowGuest off: logging out then leaves no user instead of a signed-in guest.
    private static async Task<BuiltinIdentityService> Builtin(string? userId)
    {
        var identity = new BuiltinIdentityService(new BuiltinIdentityOptions { AllowGuest = false }, new BuiltinCurrentUser());
        // A null userId leaves the identity signed out, which the theories use to cover the
        // no-user case.
        if (userId != null)
        {
            await identity.LoginAsAsync(userId);
        }
        return identity;
    }

    /// <summary>
    /// One PreferencesOptions instance is handed to all three services, so option defaults such as
    /// DefaultTheme apply the same way in every layer. The fully resolved service gets the same app
    /// and user instances, so it sees their writes and their change events.
    /// </summary>
    private static (AppPreferencesService App, BuiltinUserPreferencesService User, FullyResolvedPreferencesService Full)
        Services(BuiltinIdentityService identity, PreferencesOptions? options = null)
    {
        options ??= new PreferencesOptions();
        var app = new AppPreferencesService(options);
        var user = new BuiltinUserPreferencesService(options, identity.CurrentUser);
        return (app, user, new FullyResolvedPreferencesService(app, user, identity.CurrentUser, options));
    }

    // ---- One test per service's job ----

    [Fact]
    public async Task App_preferences_resolve_down_the_scope_path_and_raise_change()
    {
        var app = new AppPreferencesService(new PreferencesOptions());
        var changes = 0;
        app.AppPreferencesChanged += () => changes++;

        // Each of the three writes raises AppPreferencesChanged once, which is why the counter
        // ends at 3. The last write names "/Shop", but ResolvedFrom below reports "/shop", so
        // scope paths are lower-cased before storing.
        await app.UpdateAppPreferencesAsync(new PreferencesUpdate { ThemePreference = ThemeValues.Dark });
        await app.UpdateAppFieldAsync(PreferenceFields.PreferredLanguage, "en-US");
        await app.UpdateAppPreferencesAsync(new PreferencesUpdate { ThemePreference = ThemeValues.Light }, "/Shop");

        // "/shop/cart" has no record of its own, so resolution walks from root down to "/shop".
        // ResolvedFrom lists only the scopes that hold a record, root first. "/shop" overrides the
        // theme with Light, and en-US still comes from root.
        var shop = await app.GetAppPreferencesAsync("/shop/cart");
        Assert.Equal(PreferencesConstants.AppUserId, shop.UserId);
        Assert.Equal((ThemeValues.Light, "en-US"), (shop.ThemePreference, shop.PreferredLanguage));
        Assert.Equal(new[] { "/", "/shop" }, shop.ResolvedFrom);
        Assert.Equal(3, changes);
        // This field read returns root's Dark rather than "/shop"'s Light, so it is not affected
        // by the "/shop" record.
        Assert.Equal(ThemeValues.Dark, app.GetAppField(PreferenceFields.ThemePreference, ""));
    }

    [Fact]
    public async Task Builtin_user_preferences_belong_to_the_signed_in_user()
    {
        var identity = await Builtin("demo-dev");
        var (_, prefs, _) = Services(identity);
        ResolvedPreferences? changed = null;
        prefs.PreferencesChanged += p => changed = p;

        // With no scope argument, both field updates land in the user's "/" record, as the raw
        // read of "/" below confirms. Each update raises PreferencesChanged, so changed holds the
        // result after fontSize, and it still carries Dark.
        await prefs.UpdateFieldAsync(PreferenceFields.ThemePreference, ThemeValues.Dark);
        await prefs.UpdateFieldAsync("fontSize", 14);

        Assert.Equal(("demo-dev", ThemeValues.Dark), (changed!.UserId, changed.ThemePreference));
        Assert.Equal(ThemeValues.Dark, prefs.GetField<string>(PreferenceFields.ThemePreference));
        // Custom fields keep their value type: 14 was written as an int and reads back as 14
        // through the int overload with 0 as its second argument.
        Assert.Equal(14, prefs.GetField("fontSize", 0));
        Assert.Equal(ThemeValues.Dark, (await prefs.GetRawPreferencesAsync("/"))!.ThemePreference);
        // A write to "/other" affects resolution at "/other" only; the field read on the next
        // lines still returns root's Dark.
        await prefs.UpdatePreferencesAsync(new PreferencesUpdate { ThemePreference = ThemeValues.Light }, "/other");
        Assert.Equal(ThemeValues.Light, (await prefs.GetPreferencesAsync("/other")).ThemePreference);
        Assert.Equal(ThemeValues.Dark, prefs.GetField<string>(PreferenceFields.ThemePreference));

        // Records are kept per user, so demo-admin sees the System default and no raw root record.
        // Switching back to demo-dev finds its earlier fontSize intact.
        await identity.LoginAsAsync("demo-admin");
        Assert.Equal(ThemeValues.System, prefs.GetField<string>(PreferenceFields.ThemePreference));
        Assert.Null(await prefs.GetRawPreferencesAsync("/"));

        await identity.LoginAsAsync("demo-dev");
        Assert.Equal(14, prefs.GetField("fontSize", 0));
    }

    [Fact]
    public async Task Mock_registration_serves_seeded_preferences_for_the_mock_user()
    {
        using var provider = new ServiceCollection()
            .AddBrinoRexIdentityMock(o => o.PreferencesScopePath = "/devtools/ide")
            .BuildServiceProvider();
        using var scope = provider.CreateScope();
        // The identity and the preferences service come from the same scope, so the preferences
        // service sees this login.
        await scope.ServiceProvider.GetRequiredService<MockIdentityService>().LoginAsAsync("demo-dev");
        var prefs = scope.ServiceProvider.GetRequiredService<IUserPreferencesService>();

        Assert.IsType<MockUserPreferencesService>(prefs);
        Assert.Equal("/devtools/ide", prefs.CurrentScopePath);
        // With no argument, resolution uses CurrentScopePath, "/devtools/ide", taken from the
        // registration options. The seeded data holds records at all three levels of that path.
        var resolved = await prefs.GetPreferencesAsync();
        Assert.Equal((ThemeValues.Dark, "en-US"), (resolved.ThemePreference, resolved.PreferredLanguage));
        Assert.Equal(new[] { "/", "/devtools", "/devtools/ide" }, resolved.ResolvedFrom);
        Assert.Equal("en-US", prefs.GetField<string>(PreferenceFields.PreferredLanguage));
    }

    [Fact]
    public async Task Mock_registration_without_seed_starts_empty()
    {
        using var provider = new ServiceCollection()
            .AddBrinoRexIdentityMock(o => o.SeedDemoPreferences = false)
            .BuildServiceProvider();
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<MockIdentityService>().LoginAsAsync("demo-admin");

        var resolved = await scope.ServiceProvider.GetRequiredService<IUserPreferencesService>().GetPreferencesAsync();

        // Without seeding there are no records, so the theme falls to the System default and
        // ResolvedFrom is empty.
        Assert.Equal(ThemeValues.System, resolved.ThemePreference);
        Assert.Empty(resolved.ResolvedFrom);
    }

    [Fact]
    public async Task Fully_resolved_preferences_layer_defaults_app_and_user()
    {
        var (app, user, full) = Services(await Builtin("demo-user"));
        await app.UpdateAppPreferencesAsync(new PreferencesUpdate
        {
            ThemePreference = ThemeValues.Dark,
            PreferredLanguage = "en-US",
            CustomFields = new() { ["density"] = "compact" },
        });
        await user.UpdatePreferencesAsync(new PreferencesUpdate
        {
            ThemePreference = ThemeValues.Light,
            PreferredLanguage = "fr-FR",
            CustomFields = new() { ["fontSize"] = 16 },
        }, "/docs");

        // Layers merge field by field, CustomFields included: density comes from the app root
        // record and fontSize from the user's "/docs" record. In the fully resolved ResolvedFrom,
        // each source is labelled with its layer, in order from lowest to highest precedence.
        var resolved = await full.GetFullyResolvedPreferencesAsync("/docs/api");

        Assert.Equal("demo-user", resolved.UserId);
        Assert.Equal((ThemeValues.Light, "fr-FR"), (resolved.ThemePreference, resolved.PreferredLanguage));
        Assert.Equal("compact", resolved.CustomFields["density"]);
        Assert.Equal(16, resolved.CustomFields["fontSize"]);
        Assert.Equal(new[] { "system-defaults", "app:/", "user:/docs" }, resolved.ResolvedFrom);

        // A user record that sets only the language leaves the app's theme in place.
        await user.UpdatePreferencesAsync(new PreferencesUpdate { PreferredLanguage = "de-DE" }, "/blog");
        // "/blog" sets only the language, so the theme falls through to the app's root Dark. Only
        // the fields a user record actually sets win over the app layer.
        var blog = await full.GetFullyResolvedPreferencesAsync("/blog");
        Assert.Equal((ThemeValues.Dark, "de-DE"), (blog.ThemePreference, blog.PreferredLanguage));
    }

    // ---- Resolver rules ----

    [Theory]
    [InlineData(null, "/")]
    [InlineData("/", "/")]
    [InlineData("/a", "/a|/")]
    [InlineData("/a/b", "/a/b|/a|/")]
    [InlineData("A/B/", "/a/b|/a|/")]
    public void Ancestor_paths_run_from_the_normalized_path_up_to_root(string? path, string expected)
    {
        // Each expected string is split on '|' into an array. The ancestor list runs deepest
        // first, the reverse of ResolvedFrom. A null path gives just root, and "A/B/" is
        // normalized to "/a/b" before its ancestors are walked.
        Assert.Equal(expected.Split('|'), PreferencesResolver.GetAncestorPaths(path));
    }

    [Theory]
    [InlineData("/", "/a/b", true)]
    [InlineData("/a", "/a/b", true)]
    [InlineData("/a", "/a", true)]
    [InlineData("/a", "/ab", false)]
    [InlineData("/a/b", "/a", false)]
    public void Ancestor_check_respects_segment_boundaries(string ancestor, string descendant, bool expected)
    {
        // The check works on whole segments, so "/a" is not an ancestor of "/ab". A path counts as
        // its own ancestor, and "/" is an ancestor of every path.
        Assert.Equal(expected, PreferencesResolver.IsAncestorOf(ancestor, descendant));
    }

    [Theory]
    [InlineData("/", null, "/")]
    [InlineData("/a", "/", "a")]
    [InlineData("/a/b/", "/a", "b")]
    public void Parent_and_scope_name_of_a_path(string path, string? parent, string name)
    {
        // Root has no parent (null), and its scope name is "/" itself. A trailing slash is
        // ignored, so "/a/b/" has parent "/a" and name "b".
        Assert.Equal(parent, PreferencesResolver.GetParentPath(path));
        Assert.Equal(name, PreferencesResolver.GetScopeName(path));
    }

    [Theory]
    [InlineData("/", "light", "en-US", "/")]
    [InlineData("/a", "dark", "en-US", "/|/a")]
    [InlineData("/a/b", "dark", "fr-FR", "/|/a|/a/b")]
    [InlineData("/a/b/c", "dark", "fr-FR", "/|/a|/a/b")]
    [InlineData("/ab", "light", "en-US", "/")]
    [InlineData("/x/b", "light", "en-US", "/")]
    public async Task User_scope_overrides_parent_scope_field_by_field(
        string scope, string theme, string language, string resolvedFrom)
    {
        var (_, prefs, _) = Services(await Builtin("demo-dev"));
        // Records: root sets both fields, "/a" sets only the theme, and "/a/b" sets only the
        // language. Trace for "/a/b/c": dark comes from "/a" and fr-FR from "/a/b", and
        // ResolvedFrom stops at "/a/b" because "/a/b/c" has no record. Neither "/ab" nor "/x/b"
        // falls under "/a", so both get root values only.
        await prefs.UpdatePreferencesAsync(new PreferencesUpdate { ThemePreference = "light", PreferredLanguage = "en-US" }, "/");
        await prefs.UpdatePreferencesAsync(new PreferencesUpdate { ThemePreference = "dark" }, "/a");
        await prefs.UpdatePreferencesAsync(new PreferencesUpdate { PreferredLanguage = "fr-FR" }, "/a/b");

        var resolved = await prefs.GetPreferencesAsync(scope);

        Assert.Equal((theme, language), (resolved.ThemePreference, resolved.PreferredLanguage));
        Assert.Equal(resolvedFrom.Split('|'), resolved.ResolvedFrom);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("demo-user")]
    public async Task Options_defaults_apply_where_no_scope_sets_a_value(string? userId)
    {
        var options = new PreferencesOptions { DefaultTheme = ThemeValues.Dark, DefaultLanguage = "de-DE" };
        var (app, user, full) = Services(await Builtin(userId), options);

        // No scope has a record, so the app, user and fully resolved reads at "/a" all fall back
        // to the option defaults, whether or not a user is signed in.
        foreach (var resolved in new[]
                 {
                     await app.GetAppPreferencesAsync("/a"), await user.GetPreferencesAsync("/a"),
                     await full.GetFullyResolvedPreferencesAsync("/a"),
                 })
        {
            Assert.Equal((ThemeValues.Dark, "de-DE"), (resolved.ThemePreference, resolved.PreferredLanguage));
        }
        // A field read with no stored value falls back to the same option default.
        Assert.Equal("de-DE", user.GetField<string>(PreferenceFields.PreferredLanguage));
    }

    [Theory]
    [InlineData("dark", null, true, "dark")]
    [InlineData("dark", "light", true, "light")]
    [InlineData(null, "light", true, "light")]
    [InlineData(null, null, true, "system")]
    [InlineData("dark", "light", false, "dark")]
    public async Task User_preferences_take_precedence_over_app_only_while_signed_in(
        string? appTheme, string? userTheme, bool signedIn, string expected)
    {
        var identity = await Builtin("demo-user");
        var (app, user, full) = Services(identity);
        if (appTheme != null)
        {
            await app.UpdateAppFieldAsync(PreferenceFields.ThemePreference, appTheme);
        }
        if (userTheme != null)
        {
            await user.UpdateFieldAsync(PreferenceFields.ThemePreference, userTheme);
        }
        // The user's write happens before logout, so a user record exists but is ignored once
        // signed out. Trace for the last row: the app's dark wins over the user's light, and
        // UserId becomes AppUserId. With neither layer set, the result is the System default.
        if (!signedIn)
        {
            await identity.LogoutAsync();
        }

        var resolved = await full.GetFullyResolvedPreferencesAsync();

        Assert.Equal(expected, resolved.ThemePreference);
        Assert.Equal(signedIn ? "demo-user" : PreferencesConstants.AppUserId, resolved.UserId);
    }

    [Fact]
    public async Task Signed_out_user_cannot_write_and_sees_defaults()
    {
        var identity = await Builtin("demo-user");
        var (_, prefs, _) = Services(identity);
        await prefs.UpdateFieldAsync(PreferenceFields.ThemePreference, ThemeValues.Dark);
        // The Dark value written while signed in is no longer visible after logout. The later
        // Light write is dropped: no event is raised and no root record appears.
        await identity.LogoutAsync();
        var raised = false;
        prefs.PreferencesChanged += _ => raised = true;

        await prefs.UpdateFieldAsync(PreferenceFields.ThemePreference, ThemeValues.Light);

        Assert.False(raised);
        Assert.Null(await prefs.GetRawPreferencesAsync("/"));
        Assert.Equal(ThemeValues.System, prefs.GetField<string>(PreferenceFields.ThemePreference));
    }

    [Fact]
    public async Task Changes_in_either_layer_raise_the_fully_resolved_event()
    {
        var (app, user, full) = Services(await Builtin("demo-dev"));
        var events = new List<ResolvedPreferences>();
        // One event is raised per change in either layer, and each carries the merged result at
        // that moment. The app language change gives System/en-US. The user write gives
        // Dark/fr-FR. Clearing the user's root record drops back to System/en-US.
        full.PreferencesChanged += events.Add;

        await app.UpdateAppFieldAsync(PreferenceFields.PreferredLanguage, "en-US");
        await user.UpdatePreferencesAsync(new PreferencesUpdate { ThemePreference = ThemeValues.Dark, PreferredLanguage = "fr-FR" });
        await user.ClearPreferencesAsync("/");

        Assert.Equal(
            new[] { (ThemeValues.System, "en-US"), (ThemeValues.Dark, "fr-FR"), (ThemeValues.System, "en-US") },
            events.Select(e => (e.ThemePreference, e.PreferredLanguage)));
    }

    [Fact]
    public async Task Clearing_a_scope_falls_back_to_its_parent()
    {
        var (_, prefs, _) = Services(await Builtin("demo-dev"));
        // The builtin service is seeded here with the same demo data that the mock registration
        // uses by default.
        prefs.SeedDemoPreferences();
        ResolvedPreferences? changed = null;
        prefs.PreferencesChanged += p => changed = p;

        Assert.Equal("en-US", (await prefs.GetPreferencesAsync("/devtools/ide")).PreferredLanguage);
        // The path is normalized before clearing, so "/DevTools/IDE/" removes the "/devtools/ide"
        // record. The change event then reports the normalized ScopePath, with values inherited
        // from its ancestors: Dark and zh-CN.
        await prefs.ClearPreferencesAsync("/DevTools/IDE/");

        Assert.Equal(("/devtools/ide", ThemeValues.Dark, "zh-CN"),
            (changed!.ScopePath, changed.ThemePreference, changed.PreferredLanguage));
        Assert.Null(await prefs.GetRawPreferencesAsync("/devtools/ide"));
    }
}

/*
 * Renders the installed-plugins page and the tenant policy list against the in-memory repository
 * and checks their summaries, filters, dialogs, notifications and permissions. Data is seeded into
 * Store or through the policy client, and the pages read it when they render, on Refresh and on
 * filter changes. Add, edit and delete go through a DialogHost rendered before the page. Results
 * are checked both in the grid and by listing the store again. The signed-in role, together with
 * claims such as tenant_id, decides which controls are enabled and which tenant a new policy
 * belongs to.
 */
using System.Security.Claims;
using Bunit;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.Modules.ModuleBrowser.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

public sealed class InstalledModulesTests : ModuleTestContext
{
    /// <summary>
    /// Agent ID shared by the two web-01 rows, so three instances count as two distinct agents.
    /// </summary>
    private static readonly Guid Web = Guid.NewGuid();

    /// <summary>
    /// Signs in as Admin before any page in this class renders.
    /// </summary>
    public InstalledModulesTests() => SignIn("Admin");

    private void Seed()
    {
        var now = DateTime.UtcNow;
        // The Docker row has a long digest and a host name, the Acme row is Stale and four days
        // old, and the Dns row is Removed on a second agent.
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Web, "web-01", "MelnoLia.Agent.Plugins.Docker", "2.1.0", AgentPluginInstanceState.Active, now, "sha256:0123456789abcdef", "web-01.lan"));
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Web, "web-01", "MelnoLia.Agent.Plugins.Acme", "0.9.1", AgentPluginInstanceState.Stale, now.AddDays(-4), "abc"));
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Guid.NewGuid(), "db-01", "MelnoLia.Agent.Plugins.Dns", "1.0.0", AgentPluginInstanceState.Removed, now, "def"));
    }

    [Fact]
    public void Lists_the_fleet_under_its_summary_and_marks_stale_rows()
    {
        Seed();
        var cut = Render<InstalledModules>();

        // Three instances across two agent IDs, one Active and one Stale; the Removed row counts
        // toward instances only.
        Assert.Equal("3 plugin instances · 2 agents · 1 active · 1 stale", cut.Find(".page-subtitle").TextContent);
        Assert.Equal(3, cut.FindAll(".rz-data-grid tbody tr").Count);
        Assert.Contains("MelnoLia.Agent.Plugins.Acme", Assert.Single(cut.FindAll("tr.row-stale")).TextContent);
        // The digest after sha256: is cut to its first twelve characters and an ellipsis:
        // 0123456789abcdef becomes 0123456789ab….
        Assert.Contains("0123456789ab…", cut.Markup);
    }

    [Fact]
    public void Filters_fetch_again_and_the_empty_state_tells_no_match_from_nothing_yet()
    {
        // Rendered before seeding, so the page sees an empty store and shows the nothing-yet
        // wording.
        var empty = Render<InstalledModules>();
        Assert.Equal("No agent plugins advertised yet.", empty.Find(".page-subtitle").TextContent);
        Assert.Contains("No agent plugins advertised yet", empty.Find(".empty-title").TextContent);

        Seed();
        // A second render after seeding reads all three rows.
        var cut = Render<InstalledModules>();
        // Picking Stale leaves only the Acme row, so the counts switch to singular.
        cut.FindAll(".rz-selectbar .rz-button").First(b => b.TextContent.Trim() == "Stale").Click();
        Assert.Equal("1 plugin instance · 1 agent · 1 stale", cut.Find(".page-subtitle").TextContent);

        // "docker" does not match the one stale row, so the combined filters leave nothing and the
        // page shows the no-match wording, not the nothing-yet one.
        Type(cut, "docker, acme, webserver…", "docker");
        Assert.Contains("No plugins match your filters", cut.Find(".empty-title").TextContent);
        Assert.Equal("No plugins match the current filters.", cut.Find(".page-subtitle").TextContent);
    }

    [Fact]
    public void Refresh_reloads_and_manage_policies_opens_the_policies_page()
    {
        // The page renders while the store is empty; the seeding that follows shows up only after
        // the Refresh click fetches again.
        var cut = Render<InstalledModules>();
        Seed();
        Button(cut, "Refresh").Click();
        Assert.StartsWith("3 plugin instances", cut.Find(".page-subtitle").TextContent);

        Button(cut, "Manage policies").Click();
        // Manage policies navigates to the policies route.
        Assert.EndsWith("/modules/policies", Services.GetRequiredService<NavigationManager>().Uri);
    }
}

public sealed class PoliciesListTests : ModuleTestContext
{
    /// <summary>
    /// Fixed GUID so the claim strings in the theory below can name the same tenant.
    /// </summary>
    private static readonly Guid Tenant = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");

    /// <summary>
    /// Seeds one known module and two policies: a platform default with a null tenant on stable,
    /// and a tenant policy on beta.
    /// </summary>
    private async Task SeedAsync()
    {
        Store.KnownModules.Add(new KnownModuleDto("CalroDor.DevOps", "1.4.2"));
        await Policies.CreateAsync(new CreateTenantTargetPolicyRequest(null, "MelnoLia.Agent.Plugins.Docker", "2.1.0", "stable"));
        await Policies.CreateAsync(new CreateTenantTargetPolicyRequest(Tenant, "CalroDor.DevOps", "1.4.2", "beta"));
    }

    /// <summary>
    /// Returns the first grid row whose text contains the module ID.
    /// </summary>
    private static AngleSharp.Dom.IElement Row(IRenderedComponent<PoliciesList> cut, string moduleId) =>
        cut.FindAll(".rz-data-grid tbody tr").First(r => r.TextContent.Contains(moduleId));

    [Fact]
    public async Task Lists_tenant_policies_and_platform_defaults_and_filters_them()
    {
        await SeedAsync();
        SignIn("SuperAdmin");
        var cut = Render<PoliciesList>();
        Assert.Equal("2 policies · 1 platform default · 1 tenant-scoped", cut.Find(".page-subtitle").TextContent);

        // Lower-case "devops" still matches the module ID, leaving only the tenant policy.
        Type(cut, "CalroDor.DevOps", "devops");
        Assert.Equal("1 policy · 1 tenant-scoped", cut.Find(".page-subtitle").TextContent);
        Type(cut, "CalroDor.DevOps", "");

        // The stable channel button keeps only the platform default.
        cut.FindAll(".rz-selectbar .rz-button").First(b => b.TextContent.Trim() == "stable").Click();
        Assert.Equal("1 policy · 1 platform default", cut.Find(".page-subtitle").TextContent);
    }

    [Fact]
    public async Task Add_policy_creates_through_the_dialog_and_notifies()
    {
        // The tenant_id claim gives the tenant that the new policy is created for.
        SignIn("Admin", new Claim("tenant_id", Tenant.ToString()));
        Store.KnownModules.Add(new KnownModuleDto("CalroDor.DevOps", "1.4.2"));
        var dialogs = DialogHost();
        var cut = Render<PoliciesList>();

        Button(cut, "Add policy").Click();
        Assert.Contains("CalroDor.DevOps", dialogs.Find(".rz-dialog").TextContent); // the known modules' drop-down grid
        // The module ID is typed into the free-text field with spaces around it, and the stored
        // policy has it trimmed.
        Type(dialogs, "Or type a not-yet-published module ID", " CalroDor.DevOps ");
        Type(dialogs, "1.2.3", "1.4.2");
        Button(dialogs, "Create policy").Click();

        // Read back from the store, not the grid, to check what was saved.
        var created = Assert.Single(await Policies.ListAsync());
        Assert.Equal((Tenant, "CalroDor.DevOps", "1.4.2", "stable"), (created.TenantId, created.ModuleId, created.RequiredVersion, created.Channel));
        Assert.Contains(Notifications, n => n.Summary == "Policy created");
        Assert.Equal("1 policy · 1 tenant-scoped", cut.Find(".page-subtitle").TextContent);
    }

    [Fact]
    public async Task Edit_changes_the_version_and_delete_asks_then_removes()
    {
        await SeedAsync();
        SignIn("Admin", new Claim("tenant_id", Tenant.ToString()));
        var dialogs = DialogHost();
        var cut = Render<PoliciesList>();

        // Each row's first button edits and its second deletes.
        Row(cut, "CalroDor.DevOps").QuerySelectorAll("button")[0].Click();
        Type(dialogs, "1.2.3", "1.5.0");
        Button(dialogs, "Save changes").Click();
        Assert.Contains("1.5.0", Row(cut, "CalroDor.DevOps").TextContent);
        // Listing by the module ID's prefix finds the row, so the store's moduleId filter matches
        // part of an ID.
        Assert.Equal("1.5.0", (await Policies.ListAsync(moduleId: "CalroDor")).Single().RequiredVersion);

        Row(cut, "CalroDor.DevOps").QuerySelectorAll("button")[1].Click();
        Assert.Contains("Delete the tenant policy for 'CalroDor.DevOps'", dialogs.Markup);
        // Confirming the prompt removes the tenant policy, leaving only the platform default in
        // the summary.
        Button(dialogs, "Delete").Click();
        Assert.Empty(await Policies.ListAsync(moduleId: "CalroDor"));
        Assert.Equal("1 policy · 1 platform default", cut.Find(".page-subtitle").TextContent);
    }

    /// <summary>
    /// An Admin gets the platform-default row's buttons disabled and no scope drop-down; a
    /// SuperAdmin gets both enabled. Tenant rows stay editable for either role.
    /// </summary>
    [Theory]
    [InlineData("Admin", true)]
    [InlineData("SuperAdmin", false)]
    public async Task Only_a_SuperAdmin_may_edit_or_delete_a_platform_default(string role, bool readOnly)
    {
        await SeedAsync();
        SignIn(role);
        var cut = Render<PoliciesList>();

        Assert.All(Row(cut, "MelnoLia.Agent.Plugins.Docker").QuerySelectorAll("button"), b => Assert.Equal(readOnly, b.HasAttribute("disabled")));
        Assert.All(Row(cut, "CalroDor.DevOps").QuerySelectorAll("button"), b => Assert.False(b.HasAttribute("disabled")));
        Assert.Equal(readOnly, cut.FindComponents<Radzen.Blazor.RadzenDropDown<string>>().Count == 0); // the Scope filter
    }

    [Fact]
    public async Task A_SuperAdmins_scope_filter_keeps_platform_defaults_or_tenant_rows()
    {
        await SeedAsync();
        SignIn("SuperAdmin");
        var cut = Render<PoliciesList>();
        var scope = cut.FindComponent<Radzen.Blazor.RadzenDropDown<string>>();

        // Sets the bound value, then raises the change event so the page filters again.
        await cut.InvokeAsync(() => scope.Instance.ValueChanged.InvokeAsync("platform"));
        await cut.InvokeAsync(() => scope.Instance.Change.InvokeAsync("platform"));
        Assert.Equal("1 policy · 1 platform default", cut.Find(".page-subtitle").TextContent);

        await cut.InvokeAsync(() => scope.Instance.ValueChanged.InvokeAsync("tenant"));
        await cut.InvokeAsync(() => scope.Instance.Change.InvokeAsync("tenant"));
        Assert.Equal("1 policy · 1 tenant-scoped", cut.Find(".page-subtitle").TextContent);
    }

    [Fact]
    public async Task A_moduleId_query_filters_opens_the_add_dialog_filled_in_and_leaves_the_address()
    {
        await SeedAsync();
        SignIn("SuperAdmin");
        var nav = Services.GetRequiredService<NavigationManager>();
        // Navigating before render puts the moduleId query on the address the page reads at start.
        nav.NavigateTo("/modules/policies?moduleId=CalroDor.DevOps");
        var dialogs = DialogHost();
        var cut = Render<PoliciesList>();

        // The query both filters the list to the matching tenant policy and opens the add dialog
        // with that module ID filled in.
        Assert.Equal("1 policy · 1 tenant-scoped", cut.Find(".page-subtitle").TextContent);
        Assert.Equal("CalroDor.DevOps", dialogs.Find("input[placeholder='Or type a not-yet-published module ID']").GetAttribute("value"));

        Button(dialogs, "Cancel").Click();
        // Cancelling drops the query from the address and creates nothing; both seeded policies
        // remain.
        Assert.Equal(nav.BaseUri + "modules/policies", nav.Uri);
        Assert.Equal(2, (await Policies.ListAsync()).Count);
    }

    /// <summary>
    /// Each row is a pipe-separated list of name=value claims. The tenant comes from the first
    /// claim that parses: a valid active_app beats tenant_id, which beats eldatro_application_id.
    /// With only app_memberships, the first appId in its JSON array is used. An empty array or
    /// invalid JSON gives no tenant.
    /// </summary>
    [Theory]
    [InlineData("active_app=not-a-guid|tenant_id=aaaaaaaa-0000-0000-0000-000000000001|eldatro_application_id=bbbbbbbb-0000-0000-0000-000000000002", "aaaaaaaa-0000-0000-0000-000000000001")]
    [InlineData("active_app=cccccccc-0000-0000-0000-000000000003|tenant_id=aaaaaaaa-0000-0000-0000-000000000001", "cccccccc-0000-0000-0000-000000000003")]
    [InlineData("eldatro_application_id=bbbbbbbb-0000-0000-0000-000000000002", "bbbbbbbb-0000-0000-0000-000000000002")]
    [InlineData("app_memberships=[{\"appId\":\"dddddddd-0000-0000-0000-000000000004\"},{\"appId\":\"eeeeeeee-0000-0000-0000-000000000005\"}]", "dddddddd-0000-0000-0000-000000000004")]
    [InlineData("app_memberships=[]", null)]
    [InlineData("app_memberships={not json", null)]
    public async Task An_admins_policy_goes_to_the_tenant_the_first_parsable_claim_names(string claims, string? expected)
    {
        // Splits each claim at its first '=', so JSON values that hold '=' or quotes stay whole.
        SignIn("Admin", claims.Split('|').Select(c => new Claim(c[..c.IndexOf('=')], c[(c.IndexOf('=') + 1)..])).ToArray());
        var dialogs = DialogHost();
        var cut = Render<PoliciesList>();

        Button(cut, "Add policy").Click();
        Type(dialogs, "e.g. CalroDor.DevOps", "CalroDor.DevOps");
        Type(dialogs, "1.2.3", "1.0.0");
        Button(dialogs, "Create policy").Click();

        var created = await Policies.ListAsync();
        // With no resolvable tenant, the create is refused with an alert and nothing is stored.
        if (expected is null)
        {
            Assert.Empty(created);
            Assert.Contains("Cannot resolve your active tenant", dialogs.Find(".rz-alert").TextContent);
        }
        else Assert.Equal(Guid.Parse(expected), Assert.Single(created).TenantId);
    }
}

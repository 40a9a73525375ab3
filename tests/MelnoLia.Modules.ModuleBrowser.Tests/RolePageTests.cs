/*
 * Tests the role-pin page, the roles list and the role picker dialog against the in-memory
 * repository. Roles and pins are created through the Roles and Pins clients, and the page is
 * rendered for a role ID. Adds, edits and deletes go through a dialog host rendered first, and
 * results are checked on the page and in the store. Whether a role has a tenant sets the scope
 * wording and, together with the signed-in role, whether controls are enabled. The picker tests
 * check its sort order, its filter and the value its close task completes with.
 */
using Bunit;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.Modules.ModuleBrowser.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

public sealed class RolePoliciesListTests : ModuleTestContext
{
    /// <summary>
    /// The page takes the role ID as its only parameter.
    /// </summary>
    private IRenderedComponent<RolePoliciesList> Open(Guid roleId) => Render<RolePoliciesList>(p => p.Add(c => c.RoleId, roleId));

    /// <summary>
    /// A row's buttons in order: edit first, then delete.
    /// </summary>
    private static AngleSharp.Dom.IElement[] RowButtons(IRenderedComponent<RolePoliciesList> cut, string moduleId) =>
        cut.FindAll(".rz-data-grid tbody tr").First(r => r.TextContent.Contains(moduleId)).QuerySelectorAll("button").ToArray();

    [Fact]
    public async Task Shows_the_role_and_adds_edits_and_deletes_its_pins()
    {
        SignIn("Admin");
        // A role with a tenant ID is tenant-scoped, so the signed-in Admin may change its pins.
        var role = await Roles.CreateAsync(new CreateRoleRequest(Guid.NewGuid(), "dns-team", null));
        var dialogs = DialogHost();
        var cut = Open(role.Id);
        Assert.Contains("Pins for dns-team", cut.Find(".page-title").TextContent);
        Assert.Equal("0 pins on a tenant-scoped role.", cut.Find(".page-subtitle").TextContent);

        // With no pins the page shows an Add first pin button, and that button opens the create
        // dialog.
        Button(cut, "Add first pin").Click();
        Type(dialogs, "e.g. technitium", "technitium");
        Type(dialogs, "1.2.3", "1.0.0");
        Button(dialogs, "Create pin").Click();
        Assert.Equal("1 pin on a tenant-scoped role.", cut.Find(".page-subtitle").TextContent);
        Assert.Contains(Notifications, n => n.Summary == "Pin created");

        RowButtons(cut, "technitium")[0].Click();
        Type(dialogs, "1.2.3", "1.1.0");
        Button(dialogs, "Save changes").Click();
        // The store holds exactly one pin for the role, with the edited version.
        Assert.Equal("1.1.0", Assert.Single(await Pins.ListAsync(role.Id)).RequiredVersion);

        RowButtons(cut, "technitium")[1].Click();
        Assert.Contains("Delete the pin for 'technitium'", dialogs.Markup);
        Button(dialogs, "Delete").Click();
        Assert.Empty(await Pins.ListAsync(role.Id));
        // After the last delete the empty-state text is shown again.
        Assert.Contains("No pins for this role", cut.Markup);
    }

    [Theory]
    [InlineData("Admin", true)]
    [InlineData("SuperAdmin", false)]
    public async Task Only_a_SuperAdmin_gets_enabled_controls_on_a_platform_default_role(string user, bool readOnly)
    {
        SignIn(user);
        // A null tenant makes the role a platform default.
        var role = await Roles.CreateAsync(new CreateRoleRequest(null, "web-servers", null));
        // The pin is created directly through the client, so the read-only check does not depend
        // on the dialog.
        await Pins.CreateAsync(new CreateRoleTargetPolicyRequest(role.Id, "technitium", "1.0.0", "stable"));
        var cut = Open(role.Id);

        Assert.Equal("1 pin on a platform default role.", cut.Find(".page-subtitle").TextContent);
        Assert.Equal(readOnly, Button(cut, "Add pin").HasAttribute("disabled"));
        Assert.All(RowButtons(cut, "technitium"), b => Assert.Equal(readOnly, b.HasAttribute("disabled")));
    }

    [Fact]
    public void A_missing_role_says_so_and_the_back_arrow_leads_to_the_roles_list()
    {
        SignIn("SuperAdmin");
        // A random ID names no role in the store.
        var cut = Open(Guid.NewGuid());

        Assert.Contains("Role not found, or you don't have permission to view it.", cut.Find(".rz-alert").TextContent);
        Assert.Equal("Role not visible.", cut.Find(".page-subtitle").TextContent);
        // Add pin stays disabled while the role is unknown, even for a SuperAdmin.
        Assert.True(Button(cut, "Add pin").HasAttribute("disabled"));

        // The back button is found by its icon text.
        Button(cut, "arrow_back").Click();
        Assert.EndsWith("/modules/roles", Services.GetRequiredService<NavigationManager>().Uri);
    }
}

public sealed class RolesListTests : ModuleTestContext
{
    [Fact]
    public async Task Lists_every_role_with_its_scope_and_links_to_its_pins()
    {
        // One platform-default role with a description and one tenant role without.
        var web = await Roles.CreateAsync(new CreateRoleRequest(null, "web-servers", "Public web"));
        await Roles.CreateAsync(new CreateRoleRequest(Guid.NewGuid(), "dns-team", null));
        var cut = Render<RolesList>();

        Assert.Equal("2 roles", cut.Find(".page-subtitle").TextContent.Trim());
        var rows = cut.FindAll(".rz-data-grid tbody tr");
        Assert.Contains("Platform default", rows.Single(r => r.TextContent.Contains("web-servers")).TextContent);
        Assert.Contains("Tenant", rows.Single(r => r.TextContent.Contains("dns-team")).TextContent);
        // Each role name links to /modules/roles/{id}/policies.
        Assert.Equal($"/modules/roles/{web.Id}/policies", cut.FindAll("a").Single(a => a.TextContent.Contains("web-servers")).GetAttribute("href"));
    }
}

public sealed class RolePickerDialogTests : ModuleTestContext
{
    /// <summary>
    /// Two tenant roles and two platform roles, in an order that differs from the expected display
    /// order.
    /// </summary>
    private static readonly RoleDto[] Choices =
    {
        new(Guid.NewGuid(), Guid.NewGuid(), "zeta", "Mail relays"),
        new(Guid.NewGuid(), null, "web", null),
        new(Guid.NewGuid(), Guid.NewGuid(), "alpha", "Web front ends"),
        new(Guid.NewGuid(), null, "base", "Every host"),
    };

    private (IRenderedComponent<Radzen.Blazor.RadzenDialog>, Task<dynamic>) Open() =>
        OpenDialog<RolePickerDialog>(new() { ["ModuleName"] = "MelnoLia.Agent.Plugins.Docker", ["Roles"] = Choices });

    /// <summary>
    /// Role names are read from the spans whose inline style starts with that font size.
    /// </summary>
    private static string[] Names(IRenderedComponent<Radzen.Blazor.RadzenDialog> cut) =>
        cut.FindAll("span[style^='font-size: 0.875rem']").Select(s => s.TextContent).ToArray();

    [Fact]
    public void Lists_platform_roles_first_then_by_name_and_filters_on_name_or_description()
    {
        var (cut, _) = Open();
        Assert.Contains("MelnoLia.Agent.Plugins.Docker", cut.Markup);
        // Roles with a null tenant come first, and each group is sorted by name: base, web, then
        // alpha, zeta.
        Assert.Equal(new[] { "base", "web", "alpha", "zeta" }, Names(cut));

        // "WEB" matches web by name and alpha by its description, ignoring case; the order stays
        // platform first.
        Type(cut, "Filter roles…", "WEB");
        Assert.Equal(new[] { "web", "alpha" }, Names(cut));

        Type(cut, "Filter roles…", "nothing");
        Assert.Empty(Names(cut));
        Assert.Contains("No roles match your filter.", cut.Markup);
    }

    [Fact]
    public async Task Select_returns_the_picked_role()
    {
        var (cut, closed) = Open();
        // Select starts disabled until a role is picked.
        Assert.True(Button(cut, "Select").HasAttribute("disabled"));

        // Clicking the name's parent element picks that role.
        cut.FindAll("span[style^='font-size: 0.875rem']").Single(s => s.TextContent == "alpha").ParentElement!.Click();
        Button(cut, "Select").Click();
        // The result equals Choices[2], the alpha record.
        Assert.Equal(Choices[2], await closed);
    }

    [Fact]
    public async Task Cancel_returns_nothing()
    {
        var (cut, closed) = Open();
        Button(cut, "Cancel").Click();
        Assert.Null(await closed);
    }
}

/*
 * Drives the tenant policy and role pin edit dialogs through DialogService and checks both what
 * they refuse and what they close with. Each Open helper builds the parameter dictionary a page
 * would pass. Invalid input must show an alert and leave the result task incomplete. Valid input
 * must complete it with a create or update request whose text is trimmed, and new entries get the
 * stable channel. Cancel completes the task with null.
 */
using Bunit;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.Modules.ModuleBrowser.Pages;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

public sealed class PolicyEditDialogTests : ModuleTestContext
{
    /// <summary>
    /// One random tenant shared by every test in the class, so expected requests can be built and
    /// compared by value.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    /// <summary>
    /// Every parameter key is present even when its value is null; the null-forgiving operator lets
    /// nulls go into the object-typed dictionary.
    /// </summary>
    private (IRenderedComponent<Radzen.Blazor.RadzenDialog>, Task<dynamic>) Open(bool superAdmin = true, Guid? ownTenant = null,
        TenantTargetPolicyDto? existing = null, string? preFill = null) =>
        OpenDialog<PolicyEditDialog>(new()
        {
            [nameof(PolicyEditDialog.IsSuperAdmin)] = superAdmin,
            [nameof(PolicyEditDialog.OwnTenantId)] = ownTenant!,
            [nameof(PolicyEditDialog.Existing)] = existing!,
            [nameof(PolicyEditDialog.PreFillModuleId)] = preFill!,
        });

    /// <summary>
    /// Each row triggers one message: an empty ID, a 201-character ID, a version with a leading v,
    /// a two-part version, and tenant text that is not a GUID.
    /// </summary>
    [Theory]
    [InlineData("", "1.2.3", "00000000-0000-0000-0000-000000000001", "Module ID is required.")]
    [InlineData("x", "1.2.3", "00000000-0000-0000-0000-000000000001", "Module ID must be 200 characters or fewer.")]
    [InlineData("CalroDor.DevOps", "v1.2.3", "00000000-0000-0000-0000-000000000001", "Required version must be a valid SemVer 2.0 string")]
    [InlineData("CalroDor.DevOps", "1.2", "00000000-0000-0000-0000-000000000001", "Required version must be a valid SemVer 2.0 string")]
    [InlineData("CalroDor.DevOps", "1.2.3", "not-a-uuid", "Tenant ID must be a valid UUID.")]
    public void Create_refuses_what_it_cannot_save(string moduleId, string version, string tenant, string message)
    {
        var (cut, closed) = Open();
        // The marker "x" expands to 201 characters, one past the 200 limit the message names.
        Type(cut, "e.g. CalroDor.DevOps", moduleId == "x" ? new string('x', 201) : moduleId);
        Type(cut, "1.2.3", version);
        Type(cut, "00000000-0000-0000-0000-000000000000", tenant);
        Button(cut, "Create policy").Click();

        // The alert text also contains the word error besides the message, so that word is removed
        // before the prefix check.
        Assert.StartsWith(message, cut.Find(".rz-alert").TextContent.Trim().Replace("error", "").Trim());
        // A refused create must leave the dialog open, so the result task has not completed.
        Assert.False(closed.IsCompleted);
    }

    /// <summary>
    /// Runs once with a tenant ID and once with the platform-default switch on, where the expected
    /// request has a null TenantId.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Create_closes_with_a_trimmed_request_for_a_tenant_or_the_platform(bool platformDefault)
    {
        var (cut, closed) = Open();
        Type(cut, "e.g. CalroDor.DevOps", "  CalroDor.DevOps ");
        // The pre-release and build parts of 1.2.3-rc.1+b.7 are kept; only the surrounding spaces
        // go.
        Type(cut, "1.2.3", " 1.2.3-rc.1+b.7 ");
        Type(cut, "00000000-0000-0000-0000-000000000000", Tenant.ToString());
        if (platformDefault) cut.Find(".rz-switch").Click(); // the tenant text is then ignored
        Button(cut, "Create policy").Click();

        // The request records compare by value, so one Assert.Equal checks tenant, module, version
        // and channel together.
        Assert.Equal(new CreateTenantTargetPolicyRequest(platformDefault ? null : Tenant, "CalroDor.DevOps", "1.2.3-rc.1+b.7", "stable"), await closed);
    }

    [Fact]
    public async Task Create_for_a_tenant_admin_uses_their_tenant_and_a_trimmed_pre_fill()
    {
        // A non-superadmin gets no platform-default switch; the request uses OwnTenantId as its
        // tenant and the pre-fill trimmed to Foo.Bar.
        var (cut, closed) = Open(superAdmin: false, ownTenant: Tenant, preFill: "  Foo.Bar ");
        Assert.Empty(cut.FindAll(".rz-switch"));
        Type(cut, "1.2.3", "1.0.0");
        Button(cut, "Create policy").Click();

        Assert.Equal(new CreateTenantTargetPolicyRequest(Tenant, "Foo.Bar", "1.0.0", "stable"), await closed);
    }

    [Fact]
    public async Task Edit_changes_only_the_version()
    {
        var (cut, closed) = Open(existing: new TenantTargetPolicyDto(Guid.NewGuid(), Tenant, "CalroDor.DevOps", "1.4.2", "beta", DateTime.UtcNow));
        // In edit mode the two read-only inputs hold module and channel, and only the version
        // stays editable.
        Assert.Equal(2, cut.FindAll("input[readonly]").Count);
        Assert.Contains("Tenant " + Tenant, cut.Markup);

        // "next" is not SemVer, so the dialog stays open, and the second attempt on the same
        // instance can still close it.
        Type(cut, "1.2.3", "next");
        Button(cut, "Save changes").Click();
        Assert.Contains("Required version must be a valid SemVer 2.0 string", cut.Find(".rz-alert").TextContent);

        Type(cut, "1.2.3", " 1.5.0 ");
        Button(cut, "Save changes").Click();
        // The update request carries only the trimmed version.
        Assert.Equal(new UpdateTenantTargetPolicyRequest("1.5.0"), await closed);
    }

    [Fact]
    public async Task Cancel_closes_with_nothing()
    {
        var (cut, closed) = Open();
        Button(cut, "Cancel").Click();
        // The awaited task completing shows the dialog closed, and its result is null.
        Assert.Null(await closed);
    }
}

public sealed class RolePolicyEditDialogTests : ModuleTestContext
{
    /// <summary>
    /// Fixed for the class so the expected create request can name the same role the dialog
    /// received.
    /// </summary>
    private static readonly Guid Role = Guid.NewGuid();

    private (IRenderedComponent<Radzen.Blazor.RadzenDialog>, Task<dynamic>) Open(RoleTargetPolicyDto? existing = null) =>
        OpenDialog<RolePolicyEditDialog>(new()
        {
            [nameof(RolePolicyEditDialog.RoleId)] = Role,
            [nameof(RolePolicyEditDialog.RoleName)] = "web-servers",
            [nameof(RolePolicyEditDialog.Existing)] = existing!,
        });

    /// <summary>
    /// Version 1.2.3- has an empty pre-release part and must be refused.
    /// </summary>
    [Theory]
    [InlineData("", "1.2.3", "Module ID is required.")]
    [InlineData("x", "1.2.3", "Module ID must be 200 characters or fewer.")]
    [InlineData("technitium", "1.2.3-", "Required version must be a valid SemVer 2.0 string.")]
    public void Create_refuses_what_it_cannot_save(string moduleId, string version, string message)
    {
        var (cut, closed) = Open();
        Type(cut, "e.g. technitium", moduleId == "x" ? new string('x', 201) : moduleId);
        Type(cut, "1.2.3", version);
        Button(cut, "Create pin").Click();

        // Here the message is checked as the end of the trimmed alert text.
        Assert.EndsWith(message, cut.Find(".rz-alert").TextContent.Trim());
        Assert.False(closed.IsCompleted);
    }

    [Fact]
    public async Task Create_closes_with_a_trimmed_pin_for_the_role()
    {
        var (cut, closed) = Open();
        Assert.Contains("web-servers", cut.Markup);
        Type(cut, "e.g. technitium", " technitium ");
        // The test expects the trimmed 01.2.3 to be accepted and sent unchanged.
        Type(cut, "1.2.3", " 01.2.3 ");
        Button(cut, "Create pin").Click();
        Assert.Equal(new CreateRoleTargetPolicyRequest(Role, "technitium", "01.2.3", "stable"), await closed);
    }

    [Fact]
    public async Task Cancel_closes_with_nothing()
    {
        var (cut, closed) = Open();
        Button(cut, "Cancel").Click();
        Assert.Null(await closed);
    }

    [Fact]
    public async Task Edit_keeps_module_and_channel_and_changes_the_version()
    {
        // The existing pin is on the beta channel; only its version may change.
        var (cut, closed) = Open(new RoleTargetPolicyDto(Guid.NewGuid(), Role, "technitium", "1.0.0", "beta", null));
        Assert.Equal(2, cut.FindAll("input[readonly]").Count);

        // An empty version is refused first, and then a valid one is saved through the same
        // dialog.
        Type(cut, "1.2.3", "");
        Button(cut, "Save changes").Click();
        Assert.Contains("Required version must be a valid SemVer 2.0 string.", cut.Find(".rz-alert").TextContent);

        Type(cut, "1.2.3", "1.1.0");
        Button(cut, "Save changes").Click();
        Assert.Equal(new UpdateRoleTargetPolicyRequest("1.1.0"), await closed);
    }
}

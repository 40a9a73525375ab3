/*
 * Renders a Blazor page for one role's module pins, built entirely in code through
 * BuildRenderTree. The body shows a loading card, a not-found warning, an empty state or a
 * sortable grid, chosen from the _loading, _role and _pins fields. OnInitializedAsync records
 * whether the user holds the SuperAdmin role and then calls ReloadAsync, which fetches the role
 * and, when one comes back, its pins, re-rendering before and after the calls. Add and edit go
 * through a dialog whose result is saved by SaveCreate or SaveUpdate, and delete goes through a
 * confirmation in DeletePin. Each of these posts a toast through Notify and reloads after the
 * server call. CanMutateRole gates all three paths, both in the rendered buttons and inside the
 * handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.Modules.ModuleBrowser.Pages;

/// <summary>
/// Per-role detail page listing the role's pins and offering
/// add / edit / delete via dialogs.
///
/// Routed at <c>/modules/roles/{RoleId:guid}/policies</c>.
///
/// Mutation rights: platform-default roles can only be changed by
/// SuperAdmins; for everyone else the mutation controls are disabled.
/// </summary>
[Authorize(Roles = "Admin,SuperAdmin")]
[Route("/modules/roles/{RoleId:guid}/policies")]
public class RolePoliciesList : ComponentBase
{
    /// <summary>
    /// Tooltip shown on the grid's edit and delete buttons in place of their normal titles whenever
    /// CanMutateRole is false.
    /// </summary>
    private const string ReadOnlyHint = "Read-only — SuperAdmin manages platform-default role pins";

    /// <summary>
    /// Bound from the guid-constrained route segment, so only paths whose segment parses as a GUID
    /// bind here. Read by ReloadAsync and passed to the dialogs.
    /// </summary>
    [Parameter] public Guid RoleId { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    /// <summary>
    /// The policy client lists, creates, updates and deletes pins; RoleClient is only used to fetch
    /// the role itself.
    /// </summary>
    [Inject] private IRoleTargetPolicyClient PolicyClient { get; set; } = default!;
    [Inject] private IRoleClient RoleClient { get; set; } = default!;

    /// <summary>
    /// Null both before the first load finishes and after RoleClient.GetAsync returns null;
    /// RenderBody tells the two apart through _loading.
    /// </summary>
    private RoleDto? _role;
    /// <summary>
    /// Starts empty so Count and the grid's Data are usable before any load; ReloadAsync replaces
    /// the list rather than mutating it.
    /// </summary>
    private List<RoleTargetPolicyDto> _pins = new();
    /// <summary>
    /// True from construction, so any render before the first load completes shows the loading card
    /// and a disabled Reload button.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set once in OnInitializedAsync from the authentication state; later reloads do not refresh
    /// it.
    /// </summary>
    private bool _isSuperAdmin;

    /// <summary>
    /// Worked cases: no role loaded gives false; a SuperAdmin gets true for any role; other users
    /// get true only when IsPlatformDefault is false. Drives the disabled state of the header and
    /// row buttons, whether the empty-state button exists at all, and the early returns in the
    /// mutation handlers.
    /// </summary>
    private bool CanMutateRole => _role is not null && (_isSuperAdmin || !_role.IsPlatformDefault);

    private string SummaryLine
    {
        get
        {
            if (_loading) return "Loading…";
            if (_role is null) return "Role not visible.";
            // Examples: one pin on a tenant role reads "1 pin on a tenant-scoped role."; three
            // pins on a platform-default role read "3 pins on a platform default role.".
            var count = _pins.Count;
            var scope = _role.IsPlatformDefault ? "platform default" : "tenant-scoped";
            // Only a count of exactly 1 drops the plural s, so an empty list reads "0 pins".
            return $"{count} pin{(count == 1 ? "" : "s")} on a {scope} role.";
        }
    }

    /// <summary>
    /// An outer stack holds the header followed by the body. The integer passed with each builder
    /// call is a sequence number the renderer uses to match frames between renders, so each must
    /// stay a fixed literal tied to its place in the code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddComponentParameter(2, "class", "page-enter");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(page =>
        {
            RenderHeader(page);
            RenderBody(page);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the title block on the left and the Reload and Add pin buttons on the right. The
    /// header renders in every state, including loading and not-found.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "JustifyContent", JustifyContent.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "Gap", "0.5rem");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<RadzenStack>(6);
            header.AddComponentParameter(7, "Gap", "0.125rem");
            header.AddAttribute(8, "ChildContent", (RenderFragment)(titleBlock =>
            {
                titleBlock.OpenComponent<RadzenStack>(9);
                titleBlock.AddComponentParameter(10, "Orientation", Orientation.Horizontal);
                titleBlock.AddComponentParameter(11, "Gap", "0.5rem");
                titleBlock.AddComponentParameter(12, "AlignItems", AlignItems.Center);
                titleBlock.AddAttribute(13, "ChildContent", (RenderFragment)(titleRow =>
                {
                    titleRow.OpenComponent<RadzenButton>(14);
                    titleRow.AddComponentParameter(15, "Icon", "arrow_back");
                    titleRow.AddComponentParameter(16, "ButtonStyle", ButtonStyle.Light);
                    titleRow.AddComponentParameter(17, "Variant", Variant.Text);
                    titleRow.AddComponentParameter(18, "Size", ButtonSize.Small);
                    // The back arrow returns to the roles list whatever the load state is.
                    titleRow.AddComponentParameter(19, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/modules/roles")));
                    titleRow.CloseComponent();

                    titleRow.OpenComponent<RadzenText>(20);
                    titleRow.AddComponentParameter(21, "TextStyle", TextStyle.H4);
                    titleRow.AddComponentParameter(22, "class", "page-title");
                    titleRow.AddAttribute(23, "ChildContent", (RenderFragment)(title =>
                    {
                        title.OpenComponent<RadzenIcon>(24);
                        title.AddComponentParameter(25, "Icon", "policy");
                        title.CloseComponent();
                        // The fallback text appears both while loading and when the role could not
                        // be read. The branches use distinct sequence numbers so the diff treats
                        // the named title and the fallback as different content when _role
                        // changes.
                        if (_role is not null)
                        {
                            title.OpenElement(26, "span");
                            title.AddContent(27, "Pins for ");
                            title.OpenElement(28, "span");
                            title.AddAttribute(29, "class", "row-id-mono");
                            title.AddContent(30, _role.Name);
                            title.CloseElement();
                            title.CloseElement();
                        }
                        else
                        {
                            title.OpenElement(31, "span");
                            title.AddContent(32, "Role pins");
                            title.CloseElement();
                        }
                    }));
                    titleRow.CloseComponent();
                }));
                titleBlock.CloseComponent();

                titleBlock.OpenComponent<RadzenText>(33);
                titleBlock.AddComponentParameter(34, "TextStyle", TextStyle.Body2);
                titleBlock.AddComponentParameter(35, "class", "page-subtitle");
                // SummaryLine is evaluated on every render, so the subtitle follows _loading,
                // _role and _pins without further wiring.
                titleBlock.AddAttribute(36, "ChildContent", (RenderFragment)(subtitle => subtitle.AddContent(37, SummaryLine)));
                titleBlock.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<RadzenStack>(38);
            header.AddComponentParameter(39, "Orientation", Orientation.Horizontal);
            header.AddComponentParameter(40, "Gap", "0.5rem");
            header.AddAttribute(41, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<RadzenButton>(42);
                actions.AddComponentParameter(43, "ButtonStyle", ButtonStyle.Secondary);
                actions.AddComponentParameter(44, "Variant", Variant.Outlined);
                actions.AddComponentParameter(45, "Icon", "refresh");
                actions.AddComponentParameter(46, "Text", "Reload");
                // Disabled while a load is running, so the button cannot start a second,
                // overlapping ReloadAsync.
                actions.AddComponentParameter(47, "Disabled", _loading);
                actions.AddComponentParameter(48, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                actions.CloseComponent();

                actions.OpenComponent<RadzenButton>(49);
                actions.AddComponentParameter(50, "ButtonStyle", ButtonStyle.Primary);
                actions.AddComponentParameter(51, "Variant", Variant.Filled);
                actions.AddComponentParameter(52, "Icon", "add");
                actions.AddComponentParameter(53, "Text", "Add pin");
                actions.AddComponentParameter(54, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
                // Rendered but disabled for read-only users, whereas the empty-state button is
                // left out entirely.
                actions.AddComponentParameter(55, "Disabled", !CanMutateRole);
                actions.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Order matters. The loading check comes first so a null _role during loading is not taken for
    /// a missing role, and the empty check runs only once a role is known.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            RenderLoading(builder);
            return;
        }

        if (_role is null)
        {
            // The same warning covers a role that does not exist and one the caller may not see;
            // the page does not distinguish the two.
            builder.OpenComponent<RadzenAlert>(0);
            builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Warning);
            builder.AddComponentParameter(2, "ShowIcon", true);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(4, "Role not found, or you don't have permission to view it.")));
            builder.CloseComponent();
            return;
        }

        if (_pins.Count == 0)
        {
            RenderEmptyState(builder);
            return;
        }

        RenderGrid(builder);
    }

    /// <summary>
    /// Static because it reads no component state.
    /// </summary>
    private static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(0);
        builder.AddComponentParameter(1, "class", "loading-card");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(3);
            card.AddComponentParameter(4, "Gap", "0.5rem");
            card.AddComponentParameter(5, "AlignItems", AlignItems.Center);
            card.AddComponentParameter(6, "JustifyContent", JustifyContent.Center);
            card.AddAttribute(7, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenIcon>(8);
                stack.AddComponentParameter(9, "Icon", "hourglass_empty");
                stack.AddComponentParameter(10, "class", "loading-icon");
                stack.CloseComponent();

                stack.OpenComponent<RadzenText>(11);
                stack.AddComponentParameter(12, "TextStyle", TextStyle.Body2);
                stack.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Loading pins…")));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reached only after a load that returned a role with zero pins.
    /// </summary>
    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(0);
        builder.AddComponentParameter(1, "class", "empty-state");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(3);
            card.AddComponentParameter(4, "Gap", "0.5rem");
            card.AddComponentParameter(5, "AlignItems", AlignItems.Center);
            card.AddComponentParameter(6, "JustifyContent", JustifyContent.Center);
            card.AddAttribute(7, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenIcon>(8);
                stack.AddComponentParameter(9, "Icon", "policy");
                stack.AddComponentParameter(10, "class", "empty-icon");
                stack.CloseComponent();

                stack.OpenComponent<RadzenText>(11);
                stack.AddComponentParameter(12, "TextStyle", TextStyle.H6);
                stack.AddComponentParameter(13, "class", "empty-title");
                stack.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, "No pins for this role")));
                stack.CloseComponent();

                stack.OpenComponent<RadzenText>(16);
                stack.AddComponentParameter(17, "TextStyle", TextStyle.Body2);
                stack.AddComponentParameter(18, "class", "empty-body");
                stack.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20,
                    "Add a pin to instruct the reconciler to install a module on every agent playing this role.")));
                stack.CloseComponent();

                // Read-only users see the explanation without any action button.
                if (CanMutateRole)
                {
                    stack.OpenComponent<RadzenButton>(21);
                    stack.AddComponentParameter(22, "ButtonStyle", ButtonStyle.Primary);
                    stack.AddComponentParameter(23, "Variant", Variant.Filled);
                    stack.AddComponentParameter(24, "Icon", "add");
                    stack.AddComponentParameter(25, "Text", "Add first pin");
                    stack.AddComponentParameter(26, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
                    stack.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Grid over _pins with sorting on the four data columns and filtering turned off.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(0);
        builder.AddComponentParameter(1, "class", "grid-card");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenDataGrid<RoleTargetPolicyDto>>(3);
            card.AddComponentParameter(4, "Data", _pins);
            card.AddComponentParameter(5, "AllowSorting", true);
            card.AddComponentParameter(6, "AllowFiltering", false);
            card.AddComponentParameter(7, "Density", Density.Compact);
            card.AddComponentParameter(8, "GridLines", DataGridGridLines.Horizontal);
            card.AddAttribute(9, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<RadzenDataGridColumn<RoleTargetPolicyDto>>(10);
                // Property names the member used for sorting, while Template controls what the
                // cell shows.
                columns.AddComponentParameter(11, "Property", "ModuleId");
                columns.AddComponentParameter(12, "Title", "Module ID");
                columns.AddAttribute(13, "Template", (RenderFragment<RoleTargetPolicyDto>)(p => cell =>
                {
                    cell.OpenElement(14, "span");
                    cell.AddAttribute(15, "class", "row-id-mono");
                    cell.AddContent(16, p.ModuleId);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<RoleTargetPolicyDto>>(17);
                columns.AddComponentParameter(18, "Property", "RequiredVersion");
                columns.AddComponentParameter(19, "Title", "Required version");
                columns.AddComponentParameter(20, "Width", "160px");
                columns.AddAttribute(21, "Template", (RenderFragment<RoleTargetPolicyDto>)(p => cell =>
                {
                    cell.OpenElement(22, "span");
                    cell.AddAttribute(23, "class", "row-version-mono");
                    cell.AddContent(24, p.RequiredVersion);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<RoleTargetPolicyDto>>(25);
                columns.AddComponentParameter(26, "Property", "Channel");
                columns.AddComponentParameter(27, "Title", "Channel");
                columns.AddComponentParameter(28, "Width", "120px");
                columns.AddAttribute(29, "Template", (RenderFragment<RoleTargetPolicyDto>)(p => cell =>
                {
                    cell.OpenElement(30, "span");
                    // The channel value is appended to a CSS modifier, so a channel of beta yields
                    // the class "channel-pill channel-pill--beta".
                    cell.AddAttribute(31, "class", "channel-pill channel-pill--" + p.Channel);
                    cell.AddContent(32, p.Channel);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<RoleTargetPolicyDto>>(33);
                columns.AddComponentParameter(34, "Property", "UpdatedAt");
                columns.AddComponentParameter(35, "Title", "Updated");
                columns.AddComponentParameter(36, "Width", "160px");
                columns.AddAttribute(37, "Template", (RenderFragment<RoleTargetPolicyDto>)(p => cell =>
                {
                    cell.OpenElement(38, "span");
                    cell.AddAttribute(39, "class", "row-meta-mono");
                    // A null UpdatedAt shows an em dash. Otherwise the value goes through
                    // ToLocalTime, which uses the time zone of the process running the component,
                    // and is formatted as year-month-day and 24-hour hours:minutes.
                    cell.AddContent(40, p.UpdatedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—");
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<RadzenDataGridColumn<RoleTargetPolicyDto>>(41);
                // No Property is set and Sortable is false, so this column never takes part in
                // sorting.
                columns.AddComponentParameter(42, "Title", "Actions");
                columns.AddComponentParameter(43, "Width", "140px");
                columns.AddComponentParameter(44, "Sortable", false);
                columns.AddComponentParameter(45, "TextAlign", TextAlign.Right);
                columns.AddAttribute(46, "Template", (RenderFragment<RoleTargetPolicyDto>)(p => cell =>
                {
                    cell.OpenComponent<RadzenStack>(47);
                    cell.AddComponentParameter(48, "Orientation", Orientation.Horizontal);
                    cell.AddComponentParameter(49, "Gap", "0.25rem");
                    cell.AddComponentParameter(50, "JustifyContent", JustifyContent.End);
                    cell.AddAttribute(51, "ChildContent", (RenderFragment)(buttons =>
                    {
                        buttons.OpenComponent<RadzenButton>(52);
                        buttons.AddComponentParameter(53, "Size", ButtonSize.ExtraSmall);
                        buttons.AddComponentParameter(54, "Icon", "edit");
                        buttons.AddComponentParameter(55, "ButtonStyle", ButtonStyle.Secondary);
                        buttons.AddComponentParameter(56, "Variant", Variant.Text);
                        // The tooltip switches to ReadOnlyHint when the role is locked, so the
                        // disabled button explains itself.
                        buttons.AddComponentParameter(57, "title", CanMutateRole ? "Edit pin version" : ReadOnlyHint);
                        buttons.AddComponentParameter(58, "Disabled", !CanMutateRole);
                        // The lambda captures the row's own DTO p, so each button acts on its own
                        // pin.
                        buttons.AddComponentParameter(59, "Click",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(p)));
                        buttons.CloseComponent();

                        buttons.OpenComponent<RadzenButton>(60);
                        buttons.AddComponentParameter(61, "Size", ButtonSize.ExtraSmall);
                        buttons.AddComponentParameter(62, "Icon", "delete");
                        buttons.AddComponentParameter(63, "ButtonStyle", ButtonStyle.Danger);
                        buttons.AddComponentParameter(64, "Variant", Variant.Text);
                        buttons.AddComponentParameter(65, "title", CanMutateRole ? "Delete pin" : ReadOnlyHint);
                        buttons.AddComponentParameter(66, "Disabled", !CanMutateRole);
                        buttons.AddComponentParameter(67, "Click",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePin(p)));
                        buttons.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reads the SuperAdmin role before loading, so CanMutateRole is already correct when
    /// ReloadAsync's final StateHasChanged renders the data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        _isSuperAdmin = authState.User.IsInRole("SuperAdmin");
        await ReloadAsync();
    }

    /// <summary>
    /// Shared refresh path, used on start, by the Reload button and after each create, update or
    /// delete.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Setting the flag and rendering first makes the loading card appear and disables Reload
        // while the calls are awaited.
        _loading = true;
        StateHasChanged();
        try
        {
            // The role is fetched before the pins. A null role skips the pin request and clears
            // the list, and the finally block still ends the loading state.
            _role = await RoleClient.GetAsync(RoleId);
            if (_role is null)
            {
                _pins = new List<RoleTargetPolicyDto>();
                return;
            }
            // Materialised into a fresh list, which becomes the grid's Data on the next render.
            _pins = (await PolicyClient.ListAsync(RoleId))
                .ToList();
        }
        catch (Exception ex)
        {
            // Any failure becomes a toast rather than an exception. Fields assigned before the
            // failure keep their new values and the others keep their old ones; for example, a
            // failed pin request leaves the previous pins alongside a freshly read role.
            Notify(NotificationSeverity.Error, "Failed to load pins", ex.Message);
        }
        finally
        {
            // Runs on success, early return and failure alike, so the page does not stay in the
            // loading state after the calls finish.
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task OpenAddDialog()
    {
        // Repeats the check behind the disabled buttons. Because CanMutateRole is true only when a
        // role is loaded, the null-forgiving _role! below never sees null.
        if (!CanMutateRole) return;

        // Unlike the edit path, no Existing entry is passed.
        var parameters = new Dictionary<string, object?>
        {
            [nameof(RolePolicyEditDialog.RoleId)] = RoleId,
            [nameof(RolePolicyEditDialog.RoleName)] = _role!.Name,
        };

        var result = await Dialogs.OpenAsync<RolePolicyEditDialog>(
            $"Add pin to {_role.Name}", parameters,
            new DialogOptions { Width = "520px", CloseDialogOnOverlayClick = false });
        // Only a CreateRoleTargetPolicyRequest result is saved; a cancel or any other result,
        // including null, ends the method without a request.
        if (result is CreateRoleTargetPolicyRequest req)
        {
            await SaveCreate(req);
        }
    }

    private async Task OpenEditDialog(RoleTargetPolicyDto existing)
    {
        if (!CanMutateRole) return;

        var parameters = new Dictionary<string, object?>
        {
            [nameof(RolePolicyEditDialog.RoleId)] = RoleId,
            [nameof(RolePolicyEditDialog.RoleName)] = _role!.Name,
            [nameof(RolePolicyEditDialog.Existing)] = existing,
        };

        // The title names the pin, so module m on channel beta gives "Edit pin — m @ beta".
        var result = await Dialogs.OpenAsync<RolePolicyEditDialog>(
            $"Edit pin — {existing.ModuleId} @ {existing.Channel}", parameters,
            new DialogOptions { Width = "520px", CloseDialogOnOverlayClick = false });
        // The edit path expects an UpdateRoleTargetPolicyRequest. The pin's Id comes from the row
        // passed in, not from the dialog result.
        if (result is UpdateRoleTargetPolicyRequest req)
        {
            await SaveUpdate(existing.Id, req);
        }
    }

    /// <summary>
    /// The success toast uses the values returned by the create call. ReloadAsync catches its own
    /// errors, so this catch reports only failures of the create call; after such a failure nothing
    /// is reloaded and the grid stays as it was.
    /// </summary>
    private async Task SaveCreate(CreateRoleTargetPolicyRequest request)
    {
        try
        {
            var created = await PolicyClient.CreateAsync(request);
            Notify(NotificationSeverity.Success, "Pin created",
                $"{created.ModuleId} @ {created.Channel} → {created.RequiredVersion}");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Create failed", ex.Message);
        }
    }

    /// <summary>
    /// Same flow as SaveCreate, addressed by the Id of the row that was edited.
    /// </summary>
    private async Task SaveUpdate(Guid id, UpdateRoleTargetPolicyRequest request)
    {
        try
        {
            var updated = await PolicyClient.UpdateAsync(id, request);
            Notify(NotificationSeverity.Success, "Pin updated",
                $"{updated.ModuleId} @ {updated.Channel} → {updated.RequiredVersion}");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Update failed", ex.Message);
        }
    }

    private async Task DeletePin(RoleTargetPolicyDto pin)
    {
        // Same guard as the dialog handlers, since the delete button's disabled state is the only
        // other gate.
        if (!CanMutateRole) return;

        // The confirmation text states that deleting a pin leaves installed modules in place.
        var confirm = await Dialogs.Confirm(
            $"Delete the pin for '{pin.ModuleId}' on channel '{pin.Channel}'? " +
            "Already-installed modules on agents playing this role are NOT removed — only the desired-state pin disappears.",
            "Delete pin",
            new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel" });
        // Confirm yields a nullable bool; comparing with true treats both Cancel and a dismissed
        // dialog, which gives null, as no.
        if (confirm != true) return;

        try
        {
            var ok = await PolicyClient.DeleteAsync(pin.Id);
            // A false result is treated as the pin no longer existing and is reported as a
            // warning, not an error.
            if (ok)
            {
                Notify(NotificationSeverity.Success, "Pin deleted",
                    $"{pin.ModuleId} @ {pin.Channel}");
                await ReloadAsync();
            }
            else
            {
                Notify(NotificationSeverity.Warning, "Already gone",
                    "The pin was removed by someone else between the list refresh and your click.");
                // Reloading here too removes the stale row from the grid.
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Delete failed", ex.Message);
        }
    }

    /// <summary>
    /// Central toast helper: errors stay for 8000 ms, success and warning messages for 4000 ms.
    /// </summary>
    private void Notify(NotificationSeverity severity, string summary, string detail)
    {
        Notifications.Notify(new NotificationMessage
        {
            Severity = severity,
            Summary = summary,
            Detail = detail,
            Duration = severity == NotificationSeverity.Error ? 8000 : 4000,
        });
    }
}

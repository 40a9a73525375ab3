using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.WebUtilities;
using Radzen;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;
using System.Security.Claims;
using System.Text.Json;

namespace MelnoLia.Modules.ModuleBrowser.Pages;

/// <summary>
/// Tenant + platform policy management surface. Lives at
/// <c>/modules/policies</c>.
/// </summary>
/// <remarks>
/// <para>
/// The grid renders both tenant-scoped policy rows and platform default rows
/// for visibility. The UI gates mutation via client-claim checks so platform
/// rows show as read-only for tenant admins.
/// </para>
/// <para>
/// SuperAdmin sees a Scope filter (All / Platform defaults only / Tenant-scoped only).
/// Other roles don't see it.
/// </para>
/// </remarks>
[Authorize(Roles = "Admin,SuperAdmin")]
public partial class PoliciesList : ComponentBase
{
    // Data source for the grid.
    private List<TenantTargetPolicyDto> _policies = new();
    private List<KnownModuleDto> _knownModules = new();
    private bool _loading;
    private bool _isSuperAdmin;
    private Guid? _ownTenantId;
    private string? _moduleSearch;
    private string? _channelFilter;
    private string _scopeFilter = "all"; // "all" | "platform" | "tenant" — SuperAdmin only.

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private ITenantTargetPolicyClient PolicyClient { get; set; } = default!;

    private static readonly List<ScopeOption> ScopeOptions = new()
    {
        new ScopeOption("all", "All scopes"),
        new ScopeOption("platform", "Platform defaults only"),
        new ScopeOption("tenant", "Tenant-scoped only (exclude defaults)"),
    };

    private sealed record ScopeOption(string Value, string Label);

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        _isSuperAdmin = state.User.IsInRole("SuperAdmin");
        _ownTenantId = ResolveOwnTenant(state.User);

        await ReloadAsync();

        // A moduleId query parameter opens the add dialog pre-filled and
        // removes the query param from the address.
        if (TryReadModuleIdFromQuery(out var preFillId))
        {
            // Prefill the module search filter so the list shows the requested module.
            _moduleSearch = preFillId;
            // Second load so the grid reflects the prefilled module search before the dialog
            // appears over it.
            await ReloadAsync();
            await OpenAddDialog(preFillId);
            // Strips the query string with replace: true so a refresh or back navigation does not
            // reopen the add dialog; this runs after the dialog closes because DialogService
            // closes every open dialog when the location changes.
            Nav.NavigateTo(Nav.Uri.Split('?')[0], forceLoad: false, replace: true);
        }
    }

    private bool TryReadModuleIdFromQuery(out string moduleId)
    {
        moduleId = string.Empty;
        var uri = new Uri(Nav.Uri);
        if (string.IsNullOrEmpty(uri.Query)) return false;
        var parsed = QueryHelpers.ParseQuery(uri.Query);
        if (parsed.TryGetValue("moduleId", out var values) && !string.IsNullOrWhiteSpace(values))
        {
            moduleId = values.ToString();
            return true;
        }
        return false;
    }

    // Surfaces the calling user's tenant id from the tenant claims, falling back
    // to the first entry of the app memberships claim.
    // Returns null when no tenant claim is present.
    private static Guid? ResolveOwnTenant(ClaimsPrincipal user)
    {
        // Claims are tried in this order and the first that parses as a Guid wins; a present but
        // non-Guid value falls through to the next claim type.
        foreach (var claimType in new[] { "active_app", "tenant_id", "eldatro_application_id" })
        {
            var raw = user.FindFirst(claimType)?.Value;
            if (Guid.TryParse(raw, out var id))
                return id;
        }

        var multi = user.FindFirst("app_memberships")?.Value;
        if (!string.IsNullOrWhiteSpace(multi))
        {
            try
            {
                // Only the first membership's appId is used; an empty array, a non-object first
                // element without appId, or malformed JSON all end in null.
                using var doc = JsonDocument.Parse(multi);
                if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
                {
                    var first = doc.RootElement[0];
                    if (first.TryGetProperty("appId", out var id) && Guid.TryParse(id.GetString(), out var appId))
                        return appId;
                }
            }
            catch (JsonException) { }
        }

        return null;
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        StateHasChanged();
        try
        {
            // Scope=platform fetches only platform-default rows. The default fetch
            // leaves both tenant-scoped and platform-default rows visible.
            var filterPlatformDefaults = _isSuperAdmin && _scopeFilter == "platform";
            var listed = await PolicyClient.ListAsync(
                applicationId: null,
                filterPlatformDefaults: filterPlatformDefaults,
                channel: _channelFilter,
                moduleId: _moduleSearch);

            _policies = listed.ToList();
            // Scope=tenant filters client-side to exclude platform-default rows.
            if (_isSuperAdmin && _scopeFilter == "tenant")
                _policies = _policies.Where(p => !p.IsPlatformDefault).ToList();

            // Known modules are fetched once per page instance; if the list comes back empty it is
            // fetched again on every reload.
            if (_knownModules.Count == 0)
            {
                var mods = await PolicyClient.ListKnownModulesAsync();
                _knownModules = mods.ToList();
            }
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Failed to load policies", ex.Message);
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task OnFilterChanged()
    {
        await ReloadAsync();
    }

    private Task OpenAddDialog() => OpenAddDialog(null);

    private async Task OpenAddDialog(string? preFillModuleId)
    {
        var dialogParams = new Dictionary<string, object?>
        {
            ["IsSuperAdmin"] = _isSuperAdmin,
            ["OwnTenantId"] = _ownTenantId,
            ["KnownModules"] = _knownModules,
            ["PreFillModuleId"] = preFillModuleId,
        };
        // The dialog result is cast with "as", so cancelling or returning any other type gives
        // null and nothing is saved.
        var result = await Dialogs.OpenAsync<PolicyEditDialog>("Add policy", dialogParams, new DialogOptions
        {
            Width = "560px",
            CloseDialogOnOverlayClick = false,
        }) as CreateTenantTargetPolicyRequest;

        if (result is not null) await SaveCreate(result);
    }

    private async Task OpenEditDialog(TenantTargetPolicyDto existing)
    {
        // Guards the action even though the grid disables the button, since the handler can be
        // reached without the grid state.
        if (!CanMutate(existing)) return;

        var dialogParams = new Dictionary<string, object?>
        {
            ["IsSuperAdmin"] = _isSuperAdmin,
            ["OwnTenantId"] = _ownTenantId,
            ["KnownModules"] = _knownModules,
            ["Existing"] = existing,
        };
        var result = await Dialogs.OpenAsync<PolicyEditDialog>($"Edit policy — {existing.ModuleId} @ {existing.Channel}", dialogParams, new DialogOptions
        {
            Width = "560px",
            CloseDialogOnOverlayClick = false,
        }) as UpdateTenantTargetPolicyRequest;

        // The id comes from the row that was opened, not from the dialog result.
        if (result is not null) await SaveUpdate(existing.Id, result);
    }

    private async Task SaveCreate(CreateTenantTargetPolicyRequest request)
    {
        try
        {
            var created = await PolicyClient.CreateAsync(request);
            Notify(NotificationSeverity.Success, "Policy created",
                $"{created.ModuleId} @ {created.Channel} → {created.RequiredVersion}");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Create failed", ex.Message);
        }
    }

    private async Task SaveUpdate(Guid id, UpdateTenantTargetPolicyRequest request)
    {
        try
        {
            var updated = await PolicyClient.UpdateAsync(id, request);
            Notify(NotificationSeverity.Success, "Policy updated",
                $"{updated.ModuleId} @ {updated.Channel} → {updated.RequiredVersion}");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Update failed", ex.Message);
        }
    }

    private async Task DeletePolicy(TenantTargetPolicyDto policy)
    {
        if (!CanMutate(policy)) return;

        var scopeLabel = policy.IsPlatformDefault ? "platform default" : "tenant policy";
        var confirmed = await Dialogs.Confirm(
            $"Delete the {scopeLabel} for '{policy.ModuleId}' on channel '{policy.Channel}'? "
            + "Existing agent installations are not removed — only the desired-state pin disappears.",
            "Delete policy",
            new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel" });
        // Confirm returns a nullable bool; closing the dialog without choosing yields null and is
        // treated as a cancel.
        if (confirmed != true) return;

        try
        {
            var ok = await PolicyClient.DeleteAsync(policy.Id);
            // False means the row no longer existed; both branches reload so the stale row
            // disappears from the grid.
            if (ok)
            {
                Notify(NotificationSeverity.Success, "Policy deleted", $"{policy.ModuleId} @ {policy.Channel}");
                await ReloadAsync();
            }
            else
            {
                Notify(NotificationSeverity.Warning, "Already gone", "The policy was removed by someone else between the list refresh and your click.");
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            Notify(NotificationSeverity.Error, "Delete failed", ex.Message);
        }
    }

    /// <summary>
    /// This check only shapes the UI; the server side of PolicyClient decides what the request
    /// actually may change.
    /// </summary>
    private bool CanMutate(TenantTargetPolicyDto policy)
    {
        // SuperAdmin can edit any row including platform defaults.
        // Other admins can mutate only tenant-scoped rows.
        if (_isSuperAdmin) return true;
        return !policy.IsPlatformDefault;
    }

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

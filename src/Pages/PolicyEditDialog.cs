/*
 * A Radzen dialog built by hand in BuildRenderTree that collects scope, module ID, required
 * version and channel for a tenant target policy, and hands a create or update request back
 * through DialogService.Close. OnInitialized seeds the private fields, either from Existing in
 * edit mode or from PreFillModuleId in create mode. Each Render method reads those fields and
 * binds them two-way: its ValueChanged callback writes the new value back, and the component
 * re-renders. OnSave validates the fields for the current mode and then either closes the dialog
 * with a request or sets _validationError, which the next render shows as an inline alert.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Radzen;
using Radzen.Blazor;

using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser.Pages;

/// <summary>
/// Create / edit dialog for a tenant target policy. One component handles
/// both modes — pass <see cref="Existing"/> for edit (only RequiredVersion
/// editable; scope, module-id and channel are shown read-only) and
/// nothing for create.
///
/// <para><b>Create-mode authorisation shape:</b>
/// <list type="bullet">
///   <item><description>SuperAdmin → full form. Platform-default toggle on/off; tenant ID
///   pin field when off.</description></item>
///   <item><description>Non-SuperAdmin tenant-owner → caller passes
///   <see cref="OwnTenantId"/>; no toggle; scope fixed to that tenant.</description></item>
/// </list></para>
/// </summary>
public class PolicyEditDialog : ComponentBase
{
    /// <summary>True when the active session is SuperAdmin. Caller decides
    /// from the host's auth state.</summary>
    [Parameter] public bool IsSuperAdmin { get; set; }

    /// <summary>Active tenant for non-SuperAdmin callers. Null when the host
    /// couldn't resolve it (in which case the create form refuses to save
    /// with a clear error).</summary>
    [Parameter] public Guid? OwnTenantId { get; set; }

    /// <summary>Modules known to this repository, with each one's latest
    /// version. Drives the Module ID dropdown datagrid in the Create form —
    /// the operator picks from a datagrid instead of remembering the id.
    /// A free-text box below the datagrid stays for pre-provisioning
    /// policies on not-yet-published modules. Null / empty list → plain
    /// text input fallback.</summary>
    [Parameter] public IReadOnlyList<KnownModuleDto>? KnownModules { get; set; }

    /// <summary>Existing policy for edit mode. Null for create.</summary>
    [Parameter] public TenantTargetPolicyDto? Existing { get; set; }

    /// <summary>
    /// Pre-filled Module ID for create mode, so the operator just needs to
    /// type the version. Ignored in edit mode (the existing module id is
    /// shown read-only). Trimmed on use; null or whitespace-only leaves the
    /// field empty.
    /// </summary>
    [Parameter] public string? PreFillModuleId { get; set; }

    /// <summary>
    /// Close on this service ends the dialog and passes its argument to whoever opened it; OnSave
    /// and OnCancel are the only places that call it.
    /// </summary>
    [Inject] private DialogService DialogService { get; set; } = default!;

    /// <summary>SemVer 2.0 regex used for client-side validation.</summary>
    private static readonly Regex SemVerRx = new(
        @"^\d+\.\d+\.\d+(-[0-9A-Za-z][0-9A-Za-z.-]*)?(\+[0-9A-Za-z][0-9A-Za-z.-]*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared by every editable text box and by the read-only module ID in edit mode.
    /// </summary>
    private const string MonoStyle = "width: 100%; font-family: var(--rz-font-mono, monospace);";

    /// <summary>Canonical channel vocabulary surfaced by the dropdown.</summary>
    private readonly string[] _channelOptions = new[] { "stable", "beta", "canary" };

    /// <summary>
    /// Raw text of the tenant ID box; it is parsed into a Guid only in OnSave, so invalid text can
    /// sit here until save.
    /// </summary>
    private string _tenantIdInput = string.Empty;
    /// <summary>
    /// Set only by the SuperAdmin switch or copied from Existing; it stays false for a
    /// non-SuperAdmin create.
    /// </summary>
    private bool _isPlatformDefault;
    private string _moduleId = string.Empty;
    private string _requiredVersion = string.Empty;
    /// <summary>
    /// Defaults to the first entry of _channelOptions, so the dropdown starts with a valid choice.
    /// </summary>
    private string _channel = "stable";
    /// <summary>
    /// Null or empty means no alert is rendered; OnSave sets it and clears it.
    /// </summary>
    private string? _validationError;

    /// <summary>True when editing an existing policy rather than creating one.</summary>
    private bool IsEdit => Existing is not null;

    /// <summary>
    /// Uses fixed sequence numbers 0–16. The alert (8–15) sits between the fields and the actions
    /// and appears only when _validationError is set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddComponentParameter(2, "class", "policy-edit-dialog");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // Each field gets its own outer sequence and a region inside RenderField, so each
            // field body can restart its numbering at 0 without clashing.
            RenderField(content, 4, "Scope", RenderScope);
            RenderField(content, 5, "Module ID", RenderModuleId);
            RenderField(content, 6, "Required version", RenderRequiredVersion);
            RenderField(content, 7, "Channel", RenderChannel);

            // The alert appears only after a failed OnSave; the next save attempt clears it first.
            if (!string.IsNullOrEmpty(_validationError))
            {
                content.OpenComponent<RadzenAlert>(8);
                content.AddComponentParameter(9, "AlertStyle", AlertStyle.Danger);
                content.AddComponentParameter(10, "ShowIcon", true);
                content.AddComponentParameter(11, "Variant", Variant.Flat);
                content.AddComponentParameter(12, "AllowClose", false);
                content.AddComponentParameter(13, "Style", "margin: 0;");
                content.AddAttribute(14, "ChildContent", (RenderFragment)(alert => alert.AddContent(15, _validationError)));
                content.CloseComponent();
            }

            RenderActions(content, 16);
        }));
        builder.CloseComponent();
    }

    /// <summary>Labelled stack wrapping one form field.</summary>
    private static void RenderField(RenderTreeBuilder builder, int sequence, string label, RenderFragment body)
    {
        // The region scopes the inner numbers 0–5 to this call, which lets RenderField be called
        // several times from one parent fragment.
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "0.25rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<RadzenLabel>(3);
            field.AddComponentParameter(4, "Text", label);
            field.CloseComponent();
            // The body fragment runs here, after the label, inside the same child stack.
            field.AddContent(5, body);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Small caption text below a field.</summary>
    private static void RenderHint(RenderTreeBuilder builder, int sequence, string markup)
    {
        // AddMarkupContent renders the string as HTML, so callers can pass tags such as <code> and
        // <strong>; every call in this class passes a literal string.
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", TextStyle.Caption);
        builder.AddComponentParameter(2, "class", "dialog-hint");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(hint => hint.AddMarkupContent(4, markup)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a span with the icon followed by the text; callers start the text with a space so it
    /// does not touch the icon.
    /// </summary>
    private static void RenderScopeChip(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.CloseComponent();
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds only Value, with no ValueChanged, so the box displays the field and never writes it
    /// back.
    /// </summary>
    private static void RenderReadOnlyTextBox(RenderTreeBuilder builder, int sequence, string value, string style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenTextBox>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ReadOnly", true);
        builder.AddComponentParameter(3, "Style", style);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits the Value / ValueChanged / ValueExpression triple that Radzen uses for two-way
    /// binding. Placeholder and MaxLength are added only when non-null, otherwise the component
    /// keeps its own defaults.
    /// </summary>
    private void RenderTextBox(
        RenderTreeBuilder builder,
        int sequence,
        string? placeholder,
        long? maxLength,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenTextBox>(0);
        if (placeholder is not null)
        {
            builder.AddComponentParameter(1, "Placeholder", placeholder);
        }
        builder.AddComponentParameter(2, "Style", MonoStyle);
        if (maxLength is not null)
        {
            builder.AddComponentParameter(3, "MaxLength", maxLength);
        }
        builder.AddComponentParameter(4, "Value", value);
        // Creating the callback with this as receiver makes the component re-render after setValue
        // runs, so dependent parts such as the other module ID input pick up the new value.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Three exclusive branches: edit (read-only chip), SuperAdmin create (switch plus optional
    /// tenant box) and other create (fixed chip). Each branch uses its own sequence numbers.
    /// </summary>
    private void RenderScope(RenderTreeBuilder builder)
    {
        if (IsEdit)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "scope-display scope-display--readonly");
            // In edit mode both _isPlatformDefault and _tenantIdInput were copied from Existing in
            // OnInitialized.
            if (_isPlatformDefault)
            {
                RenderScopeChip(builder, 2, "scope-chip scope-chip--platform", "public", " Platform default");
            }
            else
            {
                // The tenant text is Existing.TenantId as a string, or empty when that ID was
                // null.
                RenderScopeChip(builder, 3, "scope-chip scope-chip--tenant", "apartment", " Tenant " + _tenantIdInput);
            }
            RenderHint(builder, 4, "Scope is immutable on an existing policy. Delete + recreate to move it.");
            builder.CloseElement();
            return;
        }

        if (IsSuperAdmin)
        {
            builder.OpenComponent<RadzenStack>(5);
            builder.AddComponentParameter(6, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(7, "Gap", "0.5rem");
            builder.AddComponentParameter(8, "AlignItems", AlignItems.Center);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<RadzenSwitch>(10);
                row.AddComponentParameter(11, "Value", _isPlatformDefault);
                // Toggling re-renders the stack, which shows or hides the tenant box below. The
                // typed tenant text is kept while hidden but ignored at save when the toggle is
                // on.
                row.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _isPlatformDefault = value));
                row.AddComponentParameter(13, "ValueExpression", (Expression<Func<bool>>)(() => _isPlatformDefault));
                row.CloseComponent();

                row.OpenComponent<RadzenText>(14);
                row.AddComponentParameter(15, "TextStyle", TextStyle.Body2);
                row.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17,
                    _isPlatformDefault
                        ? "Platform default (applies to any tenant lacking a more specific row)"
                        : "Specific tenant")));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            if (!_isPlatformDefault)
            {
                builder.OpenComponent<RadzenStack>(18);
                builder.AddComponentParameter(19, "Gap", "0.25rem");
                builder.AddComponentParameter(20, "Style", "margin-top: 0.5rem;");
                builder.AddAttribute(21, "ChildContent", (RenderFragment)(tenant =>
                {
                    tenant.OpenComponent<RadzenLabel>(22);
                    tenant.AddComponentParameter(23, "Text", "Tenant ID");
                    tenant.CloseComponent();
                    // No max length is passed, so the length is not limited in the box;
                    // Guid.TryParse in OnSave decides what is accepted.
                    RenderTextBox(tenant, 24, "00000000-0000-0000-0000-000000000000", null,
                        _tenantIdInput, value => _tenantIdInput = value, () => _tenantIdInput);
                    RenderHint(tenant, 25, "UUID of the tenant this policy applies to.");
                }));
                builder.CloseComponent();
            }
            return;
        }

        // Non-SuperAdmin: scope is fixed to their tenant — no toggle, no input.
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "scope-display scope-display--readonly");
        // Only a label is shown here; the actual tenant comes from OwnTenantId when OnSave builds
        // the request.
        RenderScopeChip(builder, 28, "scope-chip scope-chip--tenant", "apartment", " Your tenant");
        RenderHint(builder, 29, "Only SuperAdmin can create platform-default policies or pin a different tenant.");
        builder.CloseElement();
    }

    /// <summary>
    /// Edit mode shows the ID read-only. Create mode shows a picker plus a free-text box when
    /// KnownModules has entries, and otherwise a single free-text box.
    /// </summary>
    private void RenderModuleId(RenderTreeBuilder builder)
    {
        if (IsEdit)
        {
            RenderReadOnlyTextBox(builder, 0, _moduleId, MonoStyle);
            RenderHint(builder, 1, "Module ID is immutable on an existing policy.");
            return;
        }

        // The property pattern is false for both null and an empty list, and those cases fall
        // through to the plain box.
        if (KnownModules is { Count: > 0 })
        {
            // TextProperty and ValueProperty both point at ModuleId, so the picker writes a plain
            // string into _moduleId. The free-text box below binds the same field, so choosing or
            // typing in either one updates the other on re-render.
            builder.OpenComponent<RadzenDropDownDataGrid<string>>(2);
            builder.AddComponentParameter(3, "Data", KnownModules);
            builder.AddComponentParameter(4, "TextProperty", "ModuleId");
            builder.AddComponentParameter(5, "ValueProperty", "ModuleId");
            builder.AddComponentParameter(6, "AllowFiltering", true);
            builder.AddComponentParameter(7, "AllowClear", true);
            builder.AddComponentParameter(8, "Placeholder", "Pick a known module — or type a new ID below");
            builder.AddComponentParameter(9, "Style", "width: 100%;");
            builder.AddComponentParameter(10, "Value", _moduleId);
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _moduleId = value));
            builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => _moduleId));
            builder.AddAttribute(13, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<RadzenDropDownDataGridColumn>(14);
                columns.AddComponentParameter(15, "Property", "ModuleId");
                columns.AddComponentParameter(16, "Title", "Module ID");
                columns.CloseComponent();

                columns.OpenComponent<RadzenDropDownDataGridColumn>(17);
                columns.AddComponentParameter(18, "Property", "LatestVersion");
                columns.AddComponentParameter(19, "Title", "Latest");
                columns.AddComponentParameter(20, "Width", "120px");
                columns.CloseComponent();
            }));
            builder.CloseComponent();

            // Unlike the fallback box, this one has no MaxLength; the 200-character check in
            // OnSave still applies.
            RenderTextBox(builder, 21, "Or type a not-yet-published module ID", null,
                _moduleId, value => _moduleId = value, () => _moduleId);
            RenderHint(builder, 22, "Pre-provisioning a policy for a module that hasn't been published yet is allowed.");
            return;
        }

        // 200L matches the long? parameter and the 200-character limit that OnSave enforces.
        RenderTextBox(builder, 23, "e.g. CalroDor.DevOps", 200L,
            _moduleId, value => _moduleId = value, () => _moduleId);
        RenderHint(builder, 24, "Module Library has no published modules yet — free-text the ID; max 200 characters.");
    }

    private void RenderRequiredVersion(RenderTreeBuilder builder)
    {
        // Limits input to 64 characters in the box; OnSave checks only the SemVer pattern, not the
        // length.
        RenderTextBox(builder, 0, "1.2.3", 64L,
            _requiredVersion, value => _requiredVersion = value, () => _requiredVersion);
        RenderHint(builder, 1,
            "SemVer 2.0 — major.minor.patch with optional <code>-pre.release</code> and <code>+build.metadata</code>.");
    }

    private void RenderChannel(RenderTreeBuilder builder)
    {
        if (IsEdit)
        {
            RenderReadOnlyTextBox(builder, 0, _channel, "width: 100%;");
            RenderHint(builder, 1, "Channel is immutable on an existing policy.");
            return;
        }

        // Offers only the three entries of _channelOptions; OnSave still checks membership,
        // ignoring case.
        builder.OpenComponent<RadzenDropDown<string>>(2);
        builder.AddComponentParameter(3, "Data", _channelOptions);
        builder.AddComponentParameter(4, "Style", "width: 100%;");
        builder.AddComponentParameter(5, "Value", _channel);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _channel = value));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<string>>)(() => _channel));
        builder.CloseComponent();
        RenderHint(builder, 8,
            "<strong>stable</strong> — production rollouts · " +
            "<strong>beta</strong> — broader pre-release · " +
            "<strong>canary</strong> — narrow early-access cohort.");
    }

    /// <summary>
    /// Cancel and Save buttons right-aligned; the Save label switches between edit and create, but
    /// both buttons call the same handlers.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "JustifyContent", JustifyContent.End);
        builder.AddComponentParameter(3, "Gap", "0.5rem");
        builder.AddComponentParameter(4, "class", "dialog-actions");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<RadzenButton>(6);
            actions.AddComponentParameter(7, "ButtonStyle", ButtonStyle.Light);
            actions.AddComponentParameter(8, "Variant", Variant.Flat);
            actions.AddComponentParameter(9, "Text", "Cancel");
            actions.AddComponentParameter(10, "Icon", "close");
            actions.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            actions.CloseComponent();

            actions.OpenComponent<RadzenButton>(12);
            actions.AddComponentParameter(13, "ButtonStyle", ButtonStyle.Primary);
            actions.AddComponentParameter(14, "Variant", Variant.Filled);
            // Both labels lead to OnSave, which branches on IsEdit itself.
            actions.AddComponentParameter(15, "Text", IsEdit ? "Save changes" : "Create policy");
            actions.AddComponentParameter(16, "Icon", "check");
            actions.AddComponentParameter(17, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once with parameters already set, before the first render. Edit mode copies all five
    /// values from Existing and returns, so PreFillModuleId is never read in that mode.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Existing is not null)
        {
            _isPlatformDefault = Existing.IsPlatformDefault;
            _tenantIdInput = Existing.TenantId?.ToString() ?? string.Empty;
            _moduleId = Existing.ModuleId;
            _requiredVersion = Existing.RequiredVersion;
            _channel = Existing.Channel;
            return;
        }

        // Pre-fill Module ID so the administrator only has to type the
        // version. Ignored in edit mode (Module ID is read-only there).
        if (!string.IsNullOrWhiteSpace(PreFillModuleId))
        {
            // For example, "  Foo.Bar " becomes "Foo.Bar"; null or whitespace-only input leaves
            // _moduleId empty.
            _moduleId = PreFillModuleId.Trim();
        }
    }

    /// <summary>Save handler. Validates shape, closes the dialog with the
    /// build request, or sets <c>_validationError</c> to surface inline.</summary>
    private void OnSave()
    {
        // Cleared first so an earlier message does not survive a retry that fails for a different
        // reason or succeeds.
        _validationError = null;

        // Edit mode validates only the version, because the update request carries nothing else;
        // scope, module and channel stay as they are.
        if (IsEdit)
        {
            if (!IsValidVersion(_requiredVersion))
            {
                _validationError = "Required version must be a valid SemVer 2.0 string (e.g. '1.2.3', '1.2.3-beta1').";
                return;
            }
            // IsValidVersion matched the trimmed text, so " 1.2.3 " is accepted and sent as
            // "1.2.3".
            DialogService.Close(new UpdateTenantTargetPolicyRequest(_requiredVersion.Trim()));
            return;
        }

        // Create mode.
        if (string.IsNullOrWhiteSpace(_moduleId))
        {
            _validationError = "Module ID is required.";
            return;
        }
        // Length is measured before trimming, so padding counts: a 199-character ID with two
        // surrounding spaces is 201 long and is rejected, even though it would be sent trimmed.
        if (_moduleId.Length > 200)
        {
            _validationError = "Module ID must be 200 characters or fewer.";
            return;
        }
        if (!IsValidVersion(_requiredVersion))
        {
            _validationError = "Required version must be a valid SemVer 2.0 string (e.g. '1.2.3', '1.2.3-beta1').";
            return;
        }
        // Case-insensitive, so "Beta" passes here and is lowercased when the request is built.
        if (!_channelOptions.Contains(_channel, StringComparer.OrdinalIgnoreCase))
        {
            _validationError = "Channel must be one of: stable, beta, canary.";
            return;
        }

        // Resolve TenantId per authorisation shape.
        Guid? tenantId;
        // The platform-default flag wins over every other branch and yields a null tenant. Only
        // the SuperAdmin switch can set it in create mode.
        if (_isPlatformDefault)
        {
            tenantId = null;
        }
        else if (IsSuperAdmin)
        {
            // Parse the manually-entered tenant ID.
            if (!Guid.TryParse(_tenantIdInput, out var parsed))
            {
                _validationError = "Tenant ID must be a valid UUID.";
                return;
            }
            // Guid.TryParse accepts the usual Guid text forms, such as with or without hyphens or
            // braces, and the request carries the parsed value rather than the typed text.
            tenantId = parsed;
        }
        else
        {
            // Non-super tenant-owner: scope is fixed to their own tenant.
            // If the host couldn't resolve it, surface that clearly.
            if (OwnTenantId is null)
            {
                // The non-SuperAdmin path never reads _tenantIdInput; it has no fallback when
                // OwnTenantId is missing.
                _validationError = "Cannot resolve your active tenant from the current session. Sign out and back in, or have a SuperAdmin set the policy on your behalf.";
                return;
            }
            tenantId = OwnTenantId;
        }

        // A null tenantId in this request stands for a platform-default policy; the module ID and
        // version are trimmed and the channel is trimmed and lowercased.
        DialogService.Close(new CreateTenantTargetPolicyRequest(
            tenantId,
            _moduleId.Trim(),
            _requiredVersion.Trim(),
            _channel.Trim().ToLowerInvariant()));
    }

    /// <summary>Close without returning a request — dialog service treats
    /// the result as Cancelled.</summary>
    private void OnCancel()
    {
        // Passing null tells the opener that no request was produced.
        DialogService.Close(null);
    }

    /// <summary>
    /// Null and whitespace-only values fail before the regex, and surrounding whitespace is trimmed
    /// before matching.
    /// </summary>
    private static bool IsValidVersion(string? v) =>
        !string.IsNullOrWhiteSpace(v) && SemVerRx.IsMatch(v.Trim());
}

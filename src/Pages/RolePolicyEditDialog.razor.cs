/*
 * A modal Blazor form, built by hand with a render tree, that collects a module ID, a required
 * version and a channel for a role and returns them through the Radzen DialogService.
 * OnInitialized copies any Existing policy into private edit fields, and the text boxes and
 * dropdown write user input back into those same fields. OnSave checks the fields, then either
 * sets an error message that the next render shows as an alert, or closes the dialog with a
 * request object. In edit mode only the version can change, so it is the only value checked and
 * sent.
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
/// Modal add/edit dialog for a role-target policy. When <see cref="Existing"/> is non-null
/// the dialog edits an existing pin (locks <c>ModuleId</c> + <c>Channel</c>); when null it
/// creates a new pin for <see cref="RoleId"/>.
/// Closes with a <see cref="CreateRoleTargetPolicyRequest"/> on create, an
/// <see cref="UpdateRoleTargetPolicyRequest"/> on edit, or <c>null</c> on cancel.
/// </summary>
public class RolePolicyEditDialog : ComponentBase
{
    /// <summary>
    /// Matches major.minor.patch, then an optional "-" pre-release and an optional "+" build part,
    /// each starting with a letter or digit. For example "1.2.3-rc.1+b.7" matches, while "1.2" and
    /// "v1.2.3" do not.
    /// </summary>
    private static readonly Regex SemVerRx = new(
        @"^\d+\.\d+\.\d+(-[0-9A-Za-z][0-9A-Za-z.-]*)?(\+[0-9A-Za-z][0-9A-Za-z.-]*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared by the module ID box in both modes and by the version box.
    /// </summary>
    private const string MonoInputStyle = "width: 100%; font-family: var(--rz-font-mono, monospace);";

    /// <summary>
    /// Serves as the dropdown's choices and as the allowed list that OnSave checks the channel
    /// against.
    /// </summary>
    private readonly string[] _channelOptions = { "stable", "beta", "canary" };

    /// <summary>
    /// Used only to close the dialog, either with a request object or with null.
    /// </summary>
    [Inject] private DialogService DialogService { get; set; } = null!;

    [Parameter] public Guid RoleId { get; set; }
    [Parameter] public string RoleName { get; set; } = string.Empty;
    /// <summary>When non-null, dialog operates in edit mode.</summary>
    [Parameter] public RoleTargetPolicyDto? Existing { get; set; }

    /// <summary>
    /// Decided on every render from the current Existing parameter, not from a value captured at
    /// initialization.
    /// </summary>
    private bool IsEdit => Existing is not null;

    /// <summary>
    /// These fields hold the user's edits. Existing is only read once, in OnInitialized, and is
    /// never changed by the dialog.
    /// </summary>
    private string _moduleId = string.Empty;
    private string _requiredVersion = string.Empty;
    private string _channel = "stable";
    /// <summary>
    /// A null or empty value hides the alert. OnSave clears it first, so an old message does not
    /// stay once the input is fixed.
    /// </summary>
    private string? _validationError;

    /// <summary>
    /// Runs once, before the first render. In create mode the fields keep their defaults, so the
    /// channel starts as "stable".
    /// </summary>
    protected override void OnInitialized()
    {
        if (Existing is not null)
        {
            _moduleId        = Existing.ModuleId;
            _requiredVersion = Existing.RequiredVersion;
            _channel         = Existing.Channel;
        }
    }

    /// <summary>
    /// Builds a vertical stack with the four fields, then the alert if there is one, then the
    /// button row. Sequence numbers restart inside each nested RenderFragment, because every
    /// fragment gets its own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddComponentParameter(2, "class", "policy-edit-dialog");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, RenderField(RenderRoleField));
            content.AddContent(1, RenderField(RenderModuleIdField));
            content.AddContent(2, RenderField(RenderVersionField));
            content.AddContent(3, RenderField(RenderChannelField));

            // The alert appears only after a failed save, because OnSave is the only place that
            // assigns a message.
            if (!string.IsNullOrEmpty(_validationError))
            {
                content.OpenComponent<RadzenAlert>(4);
                content.AddComponentParameter(5, "AlertStyle", AlertStyle.Danger);
                content.AddComponentParameter(6, "ShowIcon", true);
                content.AddComponentParameter(7, "Variant", Variant.Flat);
                content.AddComponentParameter(8, "AllowClose", false);
                content.AddComponentParameter(9, "Style", "margin: 0;");
                content.AddAttribute(10, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _validationError)));
                content.CloseComponent();
            }

            content.OpenComponent<RadzenStack>(11);
            content.AddComponentParameter(12, "Orientation", Orientation.Horizontal);
            content.AddComponentParameter(13, "JustifyContent", JustifyContent.End);
            content.AddComponentParameter(14, "Gap", "0.5rem");
            content.AddComponentParameter(15, "class", "dialog-actions");
            content.AddAttribute(16, "ChildContent", (RenderFragment)RenderActions);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps one field's label, input and hint in a tight stack, so every field has the same
    /// spacing.
    /// </summary>
    private static RenderFragment RenderField(RenderFragment fieldContent) => builder =>
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "0.25rem");
        builder.AddAttribute(2, "ChildContent", fieldContent);
        builder.CloseComponent();
    };

    /// <summary>
    /// The text is added as raw markup, so tags such as &lt;code&gt; in the version hint render as
    /// HTML. All callers pass fixed strings.
    /// </summary>
    private static RenderFragment RenderHint(string markup) => builder =>
    {
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", TextStyle.Caption);
        builder.AddComponentParameter(2, "class", "dialog-hint");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(hint => hint.AddMarkupContent(0, markup)));
        builder.CloseComponent();
    };

    private static void RenderLabel(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<RadzenLabel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.CloseComponent();
    }

    /// <summary>
    /// The role is shown as plain text in both modes, because RoleId comes from the caller and
    /// cannot be edited here.
    /// </summary>
    private void RenderRoleField(RenderTreeBuilder builder)
    {
        RenderLabel(builder, "Role");
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "scope-display scope-display--readonly");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "row-id-mono");
        builder.AddContent(4, RoleName);
        builder.CloseElement();
        builder.AddContent(5, RenderHint("The pin will apply to every agent playing this role."));
        builder.CloseElement();
    }

    /// <summary>
    /// The edit branch uses sequence numbers 0–4 and the create branch uses 5–12. Because the
    /// ranges differ, the diff treats the read-only box and the editable box as different
    /// components.
    /// </summary>
    private void RenderModuleIdField(RenderTreeBuilder builder)
    {
        RenderLabel(builder, "Module ID");

        if (IsEdit)
        {
            builder.OpenComponent<RadzenTextBox>(0);
            builder.AddComponentParameter(1, "Value", _moduleId);
            builder.AddComponentParameter(2, "ReadOnly", true);
            builder.AddComponentParameter(3, "Style", MonoInputStyle);
            builder.CloseComponent();
            builder.AddContent(4, RenderHint("Module ID is immutable on an existing pin."));
            return;
        }

        builder.OpenComponent<RadzenTextBox>(5);
        builder.AddComponentParameter(6, "Placeholder", "e.g. technitium");
        builder.AddComponentParameter(7, "Style", MonoInputStyle);
        builder.AddComponentParameter(8, "MaxLength", 200L);
        builder.AddComponentParameter(9, "Value", _moduleId);
        // ValueChanged together with ValueExpression does by hand what @bind-Value would do, so
        // each keystroke updates _moduleId.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _moduleId = value));
        builder.AddComponentParameter(11, "ValueExpression", (Expression<Func<string>>)(() => _moduleId));
        builder.CloseComponent();
        builder.AddContent(12, RenderHint("Soft reference to the catalogue. Pre-provisioning a not-yet-published module ID is allowed."));
    }

    /// <summary>
    /// Editable in both modes, because the version is the only value an update request carries.
    /// </summary>
    private void RenderVersionField(RenderTreeBuilder builder)
    {
        RenderLabel(builder, "Required version");
        builder.OpenComponent<RadzenTextBox>(0);
        builder.AddComponentParameter(1, "Placeholder", "1.2.3");
        builder.AddComponentParameter(2, "Style", MonoInputStyle);
        builder.AddComponentParameter(3, "MaxLength", 64L);
        builder.AddComponentParameter(4, "Value", _requiredVersion);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _requiredVersion = value));
        builder.AddComponentParameter(6, "ValueExpression", (Expression<Func<string>>)(() => _requiredVersion));
        builder.CloseComponent();
        builder.AddContent(7, RenderHint(
            "SemVer 2.0 — major.minor.patch with optional <code>-pre.release</code> and <code>+build.metadata</code>."));
    }

    /// <summary>
    /// In edit mode the channel is shown in a read-only text box instead of the dropdown, just like
    /// the module ID.
    /// </summary>
    private void RenderChannelField(RenderTreeBuilder builder)
    {
        RenderLabel(builder, "Channel");

        if (IsEdit)
        {
            builder.OpenComponent<RadzenTextBox>(0);
            builder.AddComponentParameter(1, "Value", _channel);
            builder.AddComponentParameter(2, "ReadOnly", true);
            builder.AddComponentParameter(3, "Style", "width: 100%;");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<RadzenDropDown<string>>(4);
        // Parameters are set by name at runtime, so a wrong type would fail only when the
        // component renders.
        builder.AddComponentParameter(5, "Data", _channelOptions);
        builder.AddComponentParameter(6, "Style", "width: 100%;");
        builder.AddComponentParameter(7, "Value", _channel);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _channel = value));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => _channel));
        builder.CloseComponent();
    }

    /// <summary>
    /// Both callbacks are created with this component as the receiver, so a click that returns
    /// early from OnSave still re-renders and shows the alert.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenButton>(0);
        builder.AddComponentParameter(1, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(2, "Variant", Variant.Flat);
        builder.AddComponentParameter(3, "Text", "Cancel");
        builder.AddComponentParameter(4, "Icon", "close");
        builder.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(6);
        builder.AddComponentParameter(7, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(8, "Variant", Variant.Filled);
        builder.AddComponentParameter(9, "Text", IsEdit ? "Save changes" : "Create pin");
        builder.AddComponentParameter(10, "Icon", "check");
        builder.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        builder.CloseComponent();
    }

    /// <summary>
    /// Checks run in order and the first failure wins. For example, a blank module ID with a bad
    /// version only reports "Module ID is required." The dialog stays open until a check passes or
    /// the user cancels.
    /// </summary>
    private void OnSave()
    {
        _validationError = null;

        if (IsEdit)
        {
            if (!IsValidVersion(_requiredVersion))
            {
                _validationError = "Required version must be a valid SemVer 2.0 string.";
                return;
            }
            // The version is trimmed before it is sent, matching the trimmed string that
            // IsValidVersion tested.
            DialogService.Close(new UpdateRoleTargetPolicyRequest(_requiredVersion.Trim()));
            return;
        }

        // Create
        if (string.IsNullOrWhiteSpace(_moduleId))
        {
            _validationError = "Module ID is required.";
            return;
        }
        // Measured on the untrimmed text, so surrounding spaces count toward the 200-character
        // limit.
        if (_moduleId.Length > 200)
        {
            _validationError = "Module ID must be 200 characters or fewer.";
            return;
        }
        if (!IsValidVersion(_requiredVersion))
        {
            _validationError = "Required version must be a valid SemVer 2.0 string.";
            return;
        }
        // The check ignores case, so "Beta" passes and is then lowercased to "beta" in the
        // request.
        if (!_channelOptions.Contains(_channel, StringComparer.OrdinalIgnoreCase))
        {
            _validationError = "Channel must be one of: stable, beta, canary.";
            return;
        }

        // The module ID and version are trimmed, and the channel is trimmed and lowercased before
        // they go into the create request.
        DialogService.Close(new CreateRoleTargetPolicyRequest(
            RoleId,
            _moduleId.Trim(),
            _requiredVersion.Trim(),
            _channel.Trim().ToLowerInvariant()));
    }

    /// <summary>
    /// Closing with null tells the caller that nothing was saved.
    /// </summary>
    private void OnCancel() => DialogService.Close(null);

    /// <summary>
    /// Blank input fails at once. Otherwise the trimmed text is matched, so " 1.0.0 " counts as
    /// valid.
    /// </summary>
    private static bool IsValidVersion(string v) =>
        !string.IsNullOrWhiteSpace(v) && SemVerRx.IsMatch(v.Trim());
}

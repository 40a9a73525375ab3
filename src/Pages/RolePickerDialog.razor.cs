/*
 * Renders a dialog body where the user narrows a role list with a text filter, clicks one row to
 * select it, and returns that role through DialogService.Close. The render tree is built by hand:
 * an intro naming ModuleName, a text box bound to _filter, a scrolling list drawn from
 * FilteredRoles, and Cancel and Select buttons. The filter box and each row write to _filter or
 * _selected through EventCallbacks bound to this component, which re-render it, so the list, the
 * row highlight and the Select button's enabled state all follow those two fields. Cancel returns
 * null and Select returns the chosen RoleDto.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser.Pages;

public class RolePickerDialog : ComponentBase
{
    [Parameter] public string ModuleName { get; set; } = default!;
    /// <summary>
    /// Defaults to an empty array so the filter query and the loop still run when no list is
    /// passed; an empty list shows the no-match message.
    /// </summary>
    [Parameter] public IReadOnlyList<RoleDto> Roles { get; set; } = Array.Empty<RoleDto>();
    [Inject] private DialogService DialogService { get; set; } = default!;

    private string _filter = string.Empty;
    /// <summary>
    /// Stays set when a later filter hides the role, so Select can still return a role that is not
    /// visible.
    /// </summary>
    private RoleDto? _selected;

    /// <summary>
    /// Re-evaluated on every access, so the loop and the Any check below each run the query. Both
    /// branches sort platform-default roles first, then by Name. Matching is case-insensitive on
    /// Name or Description, and a null Description counts as no match. For example, filter "adm"
    /// over "Viewer" (default) and "Admin" keeps only "Admin".
    /// </summary>
    private IEnumerable<RoleDto> FilteredRoles =>
        string.IsNullOrWhiteSpace(_filter)
            ? Roles.OrderBy(r => r.IsPlatformDefault ? 0 : 1).ThenBy(r => r.Name)
            : Roles
                .Where(r => r.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                         || (r.Description?.Contains(_filter, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(r => r.IsPlatformDefault ? 0 : 1).ThenBy(r => r.Name);

    /// <summary>
    /// Sequence numbers are fixed literals, so each loop iteration reuses 21 to 47 and the renderer
    /// matches frames by position across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "0.75rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RadzenText>(3);
            content.AddComponentParameter(4, "TextStyle", TextStyle.Body2);
            content.AddComponentParameter(5, "Style", "color: var(--ss-text-secondary);");
            content.AddAttribute(6, "ChildContent", (RenderFragment)(intro =>
            {
                intro.AddMarkupContent(7, "\n        Select a role to target ");
                intro.OpenElement(8, "strong");
                intro.AddContent(9, ModuleName);
                intro.CloseElement();
                intro.AddMarkupContent(10, " at this agent.\n    ");
            }));
            content.CloseComponent();
            content.AddMarkupContent(11, "\n\n    ");

            content.OpenComponent<RadzenTextBox>(12);
            content.AddComponentParameter(13, "Placeholder", "Filter roles…");
            content.AddComponentParameter(14, "Style", "width: 100%;");
            content.AddComponentParameter(15, "Value", _filter);
            // Because the callback's receiver is this component, each value change re-renders it
            // and the list re-filters.
            content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _filter = value));
            // Supplies the bound field's expression, the same pair of Value, ValueChanged and
            // ValueExpression that two-way binding produces.
            content.AddComponentParameter(17, "ValueExpression", (Expression<Func<string>>)(() => _filter));
            content.CloseComponent();
            content.AddMarkupContent(18, "\n\n    ");

            content.OpenElement(19, "div");
            content.AddAttribute(20, "style", "max-height: 280px; overflow-y: auto; display: flex; flex-direction: column; gap: 0.25rem;");
            foreach (var r in FilteredRoles)
            {
                // Compares by Id rather than by reference, so a role whose Id matches the stored
                // one is still highlighted when its object is a different instance.
                bool isSelected = _selected?.Id == r.Id;
                content.OpenElement(21, "div");
                // Each foreach iteration has its own r, so every row's click stores its own role
                // rather than the last one.
                content.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected = r));
                // The selected row gets an accent border and tinted background; the others use the
                // subtle border and elevated background.
                content.AddAttribute(23, "style",
                    "padding: 0.5rem 0.75rem; border-radius: 4px; cursor: pointer; border: 1px solid "
                    + (isSelected ? "var(--ss-accent-500)" : "var(--ss-border-subtle)")
                    + "; background: "
                    + (isSelected ? "rgba(0,187,255,0.08)" : "var(--ss-bg-elevated)")
                    + ";");
                content.OpenComponent<RadzenStack>(24);
                content.AddComponentParameter(25, "Orientation", Orientation.Horizontal);
                content.AddComponentParameter(26, "AlignItems", AlignItems.Center);
                content.AddComponentParameter(27, "Gap", "0.5rem");
                content.AddAttribute(28, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenIcon>(29);
                    // Platform-default roles get the "public" icon and all others get "group".
                    row.AddComponentParameter(30, "Icon", r.IsPlatformDefault ? "public" : "group");
                    row.AddComponentParameter(31, "Style", "color: var(--ss-accent-500); font-size: 1rem;");
                    row.CloseComponent();
                    row.AddMarkupContent(32, "\n                    ");
                    row.OpenComponent<RadzenStack>(33);
                    row.AddComponentParameter(34, "Gap", "0");
                    row.AddComponentParameter(35, "Style", "flex: 1;");
                    row.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenElement(37, "span");
                        text.AddAttribute(38, "style", "font-size: 0.875rem; color: var(--ss-text-primary);");
                        text.AddContent(39, r.Name);
                        text.CloseElement();
                        // The second line is left out entirely when the description is null or
                        // empty, so short rows stay one line tall.
                        if (!string.IsNullOrEmpty(r.Description))
                        {
                            text.OpenElement(40, "span");
                            text.AddAttribute(41, "style", "font-size: 0.75rem; color: var(--ss-text-tertiary);");
                            text.AddContent(42, r.Description);
                            text.CloseElement();
                        }
                    }));
                    row.CloseComponent();
                    // The Platform badge follows the same flag that drives the sort order, so
                    // badged rows appear at the top.
                    if (r.IsPlatformDefault)
                    {
                        row.OpenComponent<RadzenBadge>(43);
                        row.AddComponentParameter(44, "Text", "Platform");
                        row.AddComponentParameter(45, "BadgeStyle", BadgeStyle.Info);
                        row.AddComponentParameter(46, "IsPill", true);
                        row.AddComponentParameter(47, "Style", "font-size: 0.7rem;");
                        row.CloseComponent();
                    }
                }));
                content.CloseComponent();
                content.CloseElement();
            }
            // Shows the message both when the filter excludes every role and when Roles is empty
            // with no filter.
            if (!FilteredRoles.Any())
            {
                content.OpenComponent<RadzenText>(48);
                content.AddComponentParameter(49, "TextStyle", TextStyle.Body2);
                content.AddComponentParameter(50, "Style", "color: var(--ss-text-tertiary); padding: 0.5rem;");
                content.AddAttribute(51, "ChildContent", (RenderFragment)(empty =>
                {
                    empty.AddMarkupContent(52, "\n                No roles match your filter.\n            ");
                }));
                content.CloseComponent();
            }
            content.CloseElement();
            content.AddMarkupContent(53, "\n\n    ");

            content.OpenComponent<RadzenStack>(54);
            content.AddComponentParameter(55, "Orientation", Orientation.Horizontal);
            content.AddComponentParameter(56, "JustifyContent", JustifyContent.End);
            content.AddComponentParameter(57, "Gap", "0.5rem");
            content.AddAttribute(58, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<RadzenButton>(59);
                buttons.AddComponentParameter(60, "ButtonStyle", ButtonStyle.Light);
                buttons.AddComponentParameter(61, "Variant", Variant.Flat);
                buttons.AddComponentParameter(62, "Text", "Cancel");
                buttons.AddComponentParameter(63, "Icon", "close");
                // Closing with null gives the caller the same result it gets when no choice is
                // made.
                buttons.AddComponentParameter(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => DialogService.Close(null)));
                buttons.CloseComponent();
                buttons.AddMarkupContent(65, "\n        ");
                buttons.OpenComponent<RadzenButton>(66);
                buttons.AddComponentParameter(67, "ButtonStyle", ButtonStyle.Primary);
                buttons.AddComponentParameter(68, "Variant", Variant.Filled);
                buttons.AddComponentParameter(69, "Text", "Select");
                buttons.AddComponentParameter(70, "Icon", "check");
                // Stays disabled until a row has been clicked, since _selected starts null and is
                // never cleared.
                buttons.AddComponentParameter(71, "Disabled", _selected == null);
                // Reads _selected when clicked, so it returns the most recently clicked role, even
                // one now hidden by the filter.
                buttons.AddComponentParameter(72, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => DialogService.Close(_selected)));
                buttons.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

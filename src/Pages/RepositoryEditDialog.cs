/*
 * A Radzen dialog body, built by hand with RenderTreeBuilder, that creates or edits a repository
 * configuration: name, URL, optional API key, priority and enabled flag. OnInitialized copies a
 * passed-in configuration into local properties, and each input binds two-way to one of them. The
 * test button sends a GET to the URL's /api/health endpoint and shows the outcome in an alert.
 * Save builds a new trimmed RepositoryConfiguration and closes the dialog with it; Cancel closes
 * with null, so the caller tells the two apart by the dialog result.
 */
using System;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser.Pages;

public class RepositoryEditDialog : ComponentBase
{
  /// <summary>
  /// When null, the dialog starts in add mode with the defaults below. It is read only in
  /// OnInitialized, which runs once, so later parameter changes do not refill the fields.
  /// </summary>
  [Parameter] public RepositoryConfiguration Existing { get; set; }

  [Inject] IHttpClientFactory HttpClientFactory { get; set; }
  [Inject] DialogService DialogService { get; set; }

  /// <summary>
  /// Working copies edited by the inputs; Existing is never written to, so cancelling leaves the
  /// caller's object as it was.
  /// </summary>
  string Name { get; set; } = "";
  string Url { get; set; } = "";
  string ApiKey { get; set; } = "";
  int Priority { get; set; } = 10;
  bool Enabled { get; set; } = true;

  /// <summary>
  /// True while a probe is in flight; it disables the test button and swaps its icon and label.
  /// </summary>
  bool _testing;
  /// <summary>
  /// Null hides the result alert; each probe clears it before starting.
  /// </summary>
  TestResult _testResult;

  // Save requires a non-empty Name and an absolute http(s) Url.
  bool CanSave => !string.IsNullOrWhiteSpace(Name)
               && IsLikelyUrl(Url);

  /// <summary>
  /// Every builder call uses a fixed literal sequence number that Blazor's diffing uses to match
  /// frames between renders, so keep them literal and unique when adding or moving elements.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<RadzenStack>(0);
    builder.AddComponentParameter(1, "Gap", "1rem");
    builder.AddComponentParameter(2, "class", "repo-edit-dialog");
    // The child fragments are lambdas that read the properties when they render, so each re-render
    // shows current values.
    builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
    {
      // Name
      content.OpenComponent<RadzenStack>(4);
      content.AddComponentParameter(5, "Gap", "0.25rem");
      content.AddAttribute(6, "ChildContent", (RenderFragment)(field =>
      {
        field.OpenComponent<RadzenLabel>(7);
        field.AddComponentParameter(8, "Text", "Name");
        field.CloseComponent();
        field.OpenComponent<RadzenTextBox>(10);
        field.AddComponentParameter(11, "Placeholder", "e.g. Example Official");
        // The L suffix makes the boxed value a long to match the parameter's type, because
        // component parameters are assigned without numeric widening.
        field.AddComponentParameter(12, "MaxLength", 100L);
        field.AddComponentParameter(13, "Style", "width: 100%;");
        field.AddComponentParameter(14, "Value", Name);
        // The callback is created with this component as receiver, so after the assignment the
        // component re-renders and CanSave and the hint texts are re-evaluated.
        field.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Name = v));
        // Tells Radzen which property the input is bound to; it must name the same property as
        // Value.
        field.AddComponentParameter(16, "ValueExpression", (Expression<Func<string>>)(() => Name));
        field.CloseComponent();
      }));
      content.CloseComponent();

      // URL
      content.OpenComponent<RadzenStack>(18);
      content.AddComponentParameter(19, "Gap", "0.25rem");
      content.AddAttribute(20, "ChildContent", (RenderFragment)(field =>
      {
        field.OpenComponent<RadzenLabel>(21);
        field.AddComponentParameter(22, "Text", "URL");
        field.CloseComponent();
        field.OpenComponent<RadzenTextBox>(24);
        field.AddComponentParameter(25, "Placeholder", "https://modules.example");
        field.AddComponentParameter(26, "Style", "width: 100%;");
        field.AddComponentParameter(27, "Value", Url);
        field.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Url = v));
        field.AddComponentParameter(29, "ValueExpression", (Expression<Func<string>>)(() => Url));
        field.CloseComponent();
        field.OpenComponent<RadzenText>(31);
        field.AddComponentParameter(32, "TextStyle", TextStyle.Caption);
        field.AddComponentParameter(33, "class", "dialog-hint");
        field.AddAttribute(34, "ChildContent", (RenderFragment)(hint =>
          hint.AddContent(35, "Full origin of the Module Library API (without trailing /api/modules).")));
        field.CloseComponent();
      }));
      content.CloseComponent();

      // API key
      content.OpenComponent<RadzenStack>(37);
      content.AddComponentParameter(38, "Gap", "0.25rem");
      content.AddAttribute(39, "ChildContent", (RenderFragment)(field =>
      {
        field.OpenComponent<RadzenLabel>(40);
        field.AddComponentParameter(41, "Text", "API Key (optional)");
        field.CloseComponent();
        field.OpenComponent<RadzenTextBox>(43);
        field.AddComponentParameter(44, "Placeholder", "Leave empty for public repositories");
        field.AddComponentParameter(45, "Style", "width: 100%;");
        field.AddComponentParameter(46, "Value", ApiKey);
        field.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, v => ApiKey = v));
        field.AddComponentParameter(48, "ValueExpression", (Expression<Func<string>>)(() => ApiKey));
        field.CloseComponent();
      }));
      content.CloseComponent();

      // Priority and status
      content.OpenComponent<RadzenStack>(50);
      content.AddComponentParameter(51, "Orientation", Orientation.Horizontal);
      content.AddComponentParameter(52, "Gap", "1rem");
      content.AddComponentParameter(53, "AlignItems", AlignItems.End);
      content.AddAttribute(54, "ChildContent", (RenderFragment)(row =>
      {
        row.OpenComponent<RadzenStack>(55);
        row.AddComponentParameter(56, "Gap", "0.25rem");
        row.AddComponentParameter(57, "Style", "flex: 0 0 140px;");
        row.AddAttribute(58, "ChildContent", (RenderFragment)(field =>
        {
          field.OpenComponent<RadzenLabel>(59);
          field.AddComponentParameter(60, "Text", "Priority");
          field.CloseComponent();
          field.OpenComponent<RadzenNumeric<int>>(62);
          // Decimal literals match RadzenNumeric's decimal bounds and limit Priority to 0–1000.
          field.AddComponentParameter(63, "Min", 0m);
          field.AddComponentParameter(64, "Max", 1000m);
          field.AddComponentParameter(65, "Style", "width: 100%;");
          field.AddComponentParameter(66, "Value", Priority);
          field.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Priority = v));
          field.AddComponentParameter(68, "ValueExpression", (Expression<Func<int>>)(() => Priority));
          field.CloseComponent();
          field.OpenComponent<RadzenText>(70);
          field.AddComponentParameter(71, "TextStyle", TextStyle.Caption);
          field.AddComponentParameter(72, "class", "dialog-hint");
          field.AddAttribute(73, "ChildContent", (RenderFragment)(hint =>
            hint.AddContent(74, "Lower = higher priority.")));
          field.CloseComponent();
        }));
        row.CloseComponent();

        row.OpenComponent<RadzenStack>(76);
        row.AddComponentParameter(77, "Gap", "0.25rem");
        row.AddComponentParameter(78, "Style", "flex: 1;");
        row.AddAttribute(79, "ChildContent", (RenderFragment)(field =>
        {
          field.OpenComponent<RadzenLabel>(80);
          field.AddComponentParameter(81, "Text", "Status");
          field.CloseComponent();
          field.OpenComponent<RadzenSwitch>(83);
          field.AddComponentParameter(84, "Value", Enabled);
          field.AddComponentParameter(85, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Enabled = v));
          field.AddComponentParameter(86, "ValueExpression", (Expression<Func<bool>>)(() => Enabled));
          field.CloseComponent();
          field.OpenComponent<RadzenText>(88);
          field.AddComponentParameter(89, "TextStyle", TextStyle.Caption);
          field.AddComponentParameter(90, "class", "dialog-hint");
          field.AddAttribute(91, "ChildContent", (RenderFragment)(hint =>
            hint.AddContent(92, Enabled ? "Enabled — included in module queries." : "Disabled — skipped by RepositoryManager.")));
          field.CloseComponent();
        }));
        row.CloseComponent();
      }));
      content.CloseComponent();

      // Connection test result
      if (_testResult != null)
      {
        content.OpenComponent<RadzenAlert>(93);
        content.AddComponentParameter(94, "AlertStyle", _testResult.Success ? AlertStyle.Success : AlertStyle.Danger);
        content.AddComponentParameter(95, "ShowIcon", true);
        content.AddComponentParameter(96, "Variant", Variant.Flat);
        content.AddComponentParameter(97, "AllowClose", false);
        content.AddComponentParameter(98, "Style", "margin: 0;");
        content.AddAttribute(99, "ChildContent", (RenderFragment)(alert =>
          alert.AddContent(100, _testResult.Message)));
        content.CloseComponent();
      }

      // Actions
      content.OpenComponent<RadzenStack>(101);
      content.AddComponentParameter(102, "Orientation", Orientation.Horizontal);
      content.AddComponentParameter(103, "JustifyContent", JustifyContent.SpaceBetween);
      content.AddComponentParameter(104, "Gap", "0.5rem");
      content.AddComponentParameter(105, "class", "dialog-actions");
      content.AddAttribute(106, "ChildContent", (RenderFragment)(actions =>
      {
        actions.OpenComponent<RadzenButton>(107);
        actions.AddComponentParameter(108, "ButtonStyle", ButtonStyle.Secondary);
        actions.AddComponentParameter(109, "Variant", Variant.Text);
        actions.AddComponentParameter(110, "Icon", _testing ? "hourglass_empty" : "link");
        actions.AddComponentParameter(111, "Text", _testing ? "Testing…" : "Test connection");
        // Blocks overlapping probes and empty URLs, but does not require CanSave. A URL that fails
        // IsLikelyUrl can still be probed, and whatever HttpClient raises is reported through the
        // catch block.
        actions.AddComponentParameter(112, "Disabled", _testing || string.IsNullOrWhiteSpace(Url));
        actions.AddComponentParameter(113, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnTestConnection));
        actions.CloseComponent();

        actions.OpenComponent<RadzenStack>(115);
        actions.AddComponentParameter(116, "Orientation", Orientation.Horizontal);
        actions.AddComponentParameter(117, "Gap", "0.5rem");
        actions.AddAttribute(118, "ChildContent", (RenderFragment)(buttons =>
        {
          buttons.OpenComponent<RadzenButton>(119);
          buttons.AddComponentParameter(120, "ButtonStyle", ButtonStyle.Light);
          buttons.AddComponentParameter(121, "Variant", Variant.Flat);
          buttons.AddComponentParameter(122, "Text", "Cancel");
          buttons.AddComponentParameter(123, "Icon", "close");
          buttons.AddComponentParameter(124, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
          buttons.CloseComponent();

          buttons.OpenComponent<RadzenButton>(126);
          buttons.AddComponentParameter(127, "ButtonStyle", ButtonStyle.Primary);
          buttons.AddComponentParameter(128, "Variant", Variant.Filled);
          buttons.AddComponentParameter(129, "Text", "Save");
          buttons.AddComponentParameter(130, "Icon", "check");
          // OnSave does not recheck CanSave; this flag is what keeps a blank name or a non-http(s)
          // URL from being saved.
          buttons.AddComponentParameter(131, "Disabled", !CanSave);
          buttons.AddComponentParameter(132, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
          buttons.CloseComponent();
        }));
        actions.CloseComponent();
      }));
      content.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>
  /// Only edit mode copies values. A null ApiKey becomes "" so the textbox and the whitespace
  /// checks in OnSave work on a string.
  /// </summary>
  protected override void OnInitialized()
  {
    if (Existing != null)
    {
      Name     = Existing.Name;
      Url      = Existing.Url;
      ApiKey   = Existing.ApiKey ?? "";
      Priority = Existing.Priority;
      Enabled  = Existing.Enabled;
    }
  }

  /// <summary>
  /// The button's EventCallback re-renders once when this method reaches its first await, showing
  /// "Testing…", and again when it finishes, showing the alert. The finally block re-enables the
  /// button even after an exception.
  /// </summary>
  async Task OnTestConnection()
  {
    _testing = true; _testResult = null;
    try
    {
      var client = HttpClientFactory.CreateClient();
      // Probe the repository's /api/health endpoint.
      var origin = Url.Trim().TrimEnd('/');
      using var resp = await client.GetAsync(origin + "/api/health");
      _testResult = resp.IsSuccessStatusCode
        ? new TestResult(true,  $"✓ Reachable — {(int)resp.StatusCode} {resp.ReasonPhrase}")
        : new TestResult(false, $"✗ {(int)resp.StatusCode} {resp.ReasonPhrase} from {origin}/api/health");
    }
    catch (Exception ex)
    {
      // Network, DNS, TLS and timeout failures, and request URIs HttpClient rejects, all end up
      // here with the exception's message.
      _testResult = new TestResult(false, $"✗ Connection failed: {ex.Message}");
    }
    finally { _testing = false; }
  }

  /// <summary>
  /// Always builds a new object, even when editing, so the caller must replace or match the
  /// existing entry itself. A whitespace-only key such as "  " is stored as null, while " abc "
  /// becomes "abc".
  /// </summary>
  void OnSave()
  {
    var cfg = new RepositoryConfiguration
    {
      Name     = Name.Trim(),
      Url      = Url.Trim(),
      ApiKey   = string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim(),
      Priority = Priority,
      Enabled  = Enabled,
    };
    // The configuration becomes the dialog result returned to whoever opened the dialog through
    // DialogService.
    DialogService.Close(cfg);
  }

  /// <summary>
  /// A null result means the dialog was cancelled; callers should treat it as "no change".
  /// </summary>
  void OnCancel() => DialogService.Close(null);

  static bool IsLikelyUrl(string s)
  {
    if (string.IsNullOrWhiteSpace(s)) return false;
    return Uri.TryCreate(s, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
  }

  /// <summary>
  /// Success picks the alert style (success or danger), and Message is shown as is.
  /// </summary>
  sealed record TestResult(bool Success, string Message);
}

/*
 * Base for the page and dialog tests. A single InMemoryModuleRepository is registered as every
 * repository client interface the components resolve, so whatever a test seeds through Store or
 * the typed client properties is what the pages read. Helpers sign a user in, render a dialog
 * host, open a dialog, and find buttons by text and inputs by placeholder.
 */
using System.Security.Claims;
using AngleSharp.Dom;
using Bunit;
using MelnoLia.ModuleRepository.Services;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

/// <summary>bUnit context with Radzen's services and the in-memory repository behind the clients.</summary>
public abstract class ModuleTestContext : BunitContext
{
    protected readonly InMemoryModuleRepository Store = new();

    protected ModuleTestContext()
    {
        // Loose mode makes unplanned JS interop calls from the components return defaults instead
        // of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddRadzenComponents();
        Services.AddSingleton<ITenantTargetPolicyClient>(Store);
        Services.AddSingleton<IRoleClient>(Store);
        Services.AddSingleton<IRoleTargetPolicyClient>(Store);
        Services.AddSingleton<IAgentPluginInstanceClient>(Store);
        Services.AddSingleton<IAgentRoleClient>(Store);
    }

    protected ITenantTargetPolicyClient Policies => Store;
    protected IRoleClient Roles => Store;
    protected IRoleTargetPolicyClient Pins => Store;

    protected void SignIn(string role, params Claim[] claims)
    {
        // Authorizes a fixed user name with exactly one role plus the given claims.
        var auth = AddAuthorization();
        auth.SetAuthorized("user");
        auth.SetRoles(role);
        auth.SetClaims(claims);
    }

    /// <summary>The dialog host that RadzenComponents gives a page; render it before the page.</summary>
    protected IRenderedComponent<RadzenDialog> DialogHost() => Render<RadzenDialog>();

    protected DialogService DialogService => Services.GetRequiredService<DialogService>();

    protected IEnumerable<NotificationMessage> Notifications => Services.GetRequiredService<NotificationService>().Messages;

    /// <summary>Opens T through DialogService, as the pages do; the task ends with what the dialog closes with.</summary>
    protected (IRenderedComponent<RadzenDialog> Host, Task<dynamic> Result) OpenDialog<T>(Dictionary<string, object> parameters)
        where T : Microsoft.AspNetCore.Components.ComponentBase
    {
        // A fresh host per call, because the dialog is rendered inside it.
        var host = DialogHost();
        Task<dynamic> result = null!;
        // OpenAsync runs on the renderer's dispatcher, and its task is kept without being awaited
        // because it completes only when the dialog closes.
        host.InvokeAsync(() => result = DialogService.OpenAsync<T>("Dialog", parameters));
        return (host, result);
    }

    protected static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text, StringComparison.Ordinal));

    protected static void Type<T>(IRenderedComponent<T> cut, string placeholder, string value)
        where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.Find($"input[placeholder='{placeholder}']").Change(value);
}

/*
 * Renders the repository edit dialog and the kind chip with bUnit and checks what they show and
 * return. The dialog tests open the dialog through the shared context's DialogService helper and
 * type into inputs found by placeholder. They then read either the Save button's disabled
 * attribute or the task that completes when the dialog closes. The connection test starts a real
 * loopback web server, then points the dialog at a port that was just released so a second probe
 * fails. The chip tests compare class, tooltip, icon and label for each named kind and for an
 * undefined enum value.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.Modules.ModuleBrowser.Pages;
using MelnoLia.Modules.ModuleBrowser.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

public sealed class RepositoryEditDialogTests : ModuleTestContext
{
    /// <summary>
    /// Registers the HttpClient factory in this context's services in the constructor, before any
    /// dialog renders, so the dialog's connection test can make its real HTTP request.
    /// </summary>
    public RepositoryEditDialogTests() => Services.AddHttpClient();

    // The probe is a real HTTP round trip; a cold runner needs more than bUnit's one-second default.
    private static readonly TimeSpan NetworkWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The "Existing" parameter is passed only when a configuration is given; without one, an empty
    /// dictionary opens the dialog blank.
    /// </summary>
    private (IRenderedComponent<Radzen.Blazor.RadzenDialog>, Task<dynamic>) Open(RepositoryConfiguration? existing = null) =>
        OpenDialog<RepositoryEditDialog>(existing is null ? new() : new() { ["Existing"] = existing });

    /// <summary>
    /// Save is enabled only for a non-blank name with an absolute http or https URL; a whitespace
    /// name, an ftp scheme or a relative path each leave it disabled.
    /// </summary>
    [Theory]
    [InlineData("Local", "https://modules.example", true)]
    [InlineData("Local", "http://127.0.0.1:5081", true)]
    [InlineData(" ", "https://modules.example", false)]
    [InlineData("Local", "ftp://modules.example", false)]
    [InlineData("Local", "/relative", false)]
    public void Save_needs_a_name_and_an_absolute_http_url(string name, string url, bool canSave)
    {
        var (cut, _) = Open();
        Type(cut, "e.g. Example Official", name);
        Type(cut, "https://modules.example", url);
        // Save counts as enabled when its button carries no disabled attribute.
        Assert.Equal(canSave, !Button(cut, "Save").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Save_trims_and_turns_a_blank_api_key_into_null()
    {
        // Priority 3 and Enabled false are seeded so the test can check that they pass through
        // unchanged while name, URL and key are edited.
        var (cut, closed) = Open(new RepositoryConfiguration { Name = "Old", Url = "https://old.example", ApiKey = "k", Priority = 3, Enabled = false });
        Assert.Equal("k", cut.Find("input[placeholder='Leave empty for public repositories']").GetAttribute("value"));
        Type(cut, "e.g. Example Official", "  Local ");
        Type(cut, "https://modules.example", " http://127.0.0.1:5081 ");
        // Three spaces in the API key field must come back as null, not as an empty or whitespace
        // string.
        Type(cut, "Leave empty for public repositories", "   ");
        Button(cut, "Save").Click();

        // The dialog result is typed dynamic, so assigning it to RepositoryConfiguration converts
        // at run time and fails if the dialog closed with a value of another type.
        RepositoryConfiguration saved = await closed;
        Assert.Equal(("Local", "http://127.0.0.1:5081", null, 3, false), (saved.Name, saved.Url, saved.ApiKey, saved.Priority, saved.Enabled));
    }

    [Fact]
    public async Task Test_connection_reports_an_address_that_answers_and_one_that_does_not()
    {
        // Binding a slim host to port 0 lets the OS pick a free loopback port, so the test does
        // not clash with other listeners.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // await using disposes the host when the test ends, which stops the listener.
        await using var repository = builder.Build();
        repository.MapGet("/api/health", () => "ok");
        await repository.StartAsync();

        var (cut, _) = Open();
        // Urls holds the bound address once StartAsync has finished; a trailing slash is added,
        // and the probe is still expected to reach the health endpoint.
        Type(cut, "https://modules.example", repository.Urls.First() + "/");
        Button(cut, "Test connection").Click();
        // Polls for up to NetworkWait until the alert ends with the reachable marker and the 200
        // status.
        cut.WaitForAssertion(() => Assert.EndsWith("✓ Reachable — 200 OK", cut.Find(".rz-alert").TextContent.Trim()), NetworkWait);

        // Starting a listener on port 0 and stopping it at once yields a port that was free a
        // moment ago and now has nothing listening, so the next probe should fail to connect.
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var port = ((IPEndPoint)closedPort.LocalEndpoint).Port;
        closedPort.Stop();
        Type(cut, "https://modules.example", $"http://127.0.0.1:{port}");
        Button(cut, "Test connection").Click();
        cut.WaitForAssertion(() => Assert.Contains("✗ Connection failed:", cut.Find(".rz-alert").TextContent), NetworkWait);
    }
}

/// <summary>
/// Derives from BunitContext directly because the chip needs neither the dialog host nor the
/// repository clients.
/// </summary>
public sealed class KindChipTests : BunitContext
{
    /// <summary>
    /// The last row casts 42, a value outside the named kinds, to check the fallback class, icon,
    /// label and tooltip.
    /// </summary>
    [Theory]
    [InlineData(ModulePackageKind.MelnoLiaModule, "melnoliamodule", "widgets", "Module", "MelnoLia Blazor module")]
    [InlineData(ModulePackageKind.AgentPlugin, "agentplugin", "precision_manufacturing", "Plugin", "melnolia agent plugin (runs on production hosts)")]
    [InlineData(ModulePackageKind.DesktopApplication, "desktopapp", "desktop_windows", "App", "Desktop application bundle")]
    [InlineData((ModulePackageKind)42, "other", "extension", "Other", "Other / forward-compatibility kind")]
    public void Shows_the_kinds_icon_label_and_tooltip(ModulePackageKind kind, string css, string icon, string label, string tooltip)
    {
        var chip = Render<KindChip>(p => p.Add(c => c.Kind, kind)).Find("span.kind-chip");

        // The modifier class is kind-chip--{css}; for example, DesktopApplication gives kind-chip
        // kind-chip--desktopapp.
        Assert.Equal($"kind-chip kind-chip--{css}", chip.GetAttribute("class"));
        Assert.Equal(tooltip, chip.GetAttribute("title"));
        Assert.Equal(icon, chip.QuerySelector("i")!.TextContent);
        Assert.Equal(label, chip.QuerySelector(".kind-chip__label")!.TextContent);
    }

    [Fact]
    public void Component1_renders_its_note()
    {
        Assert.Contains("defined in the MelnoLia.Modules.ModuleBrowser library", Render<Component1>().Find(".my-component").TextContent);
    }
}

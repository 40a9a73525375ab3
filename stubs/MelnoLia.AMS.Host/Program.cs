// Stand-in host program: the part of the real host that loads this module, and no more.
// Sign-in is replaced by ConfiguredUserHandler; --Seed=FILE.json stands in for what publishers and
// agents would have reported to the repository and the agent hub.
using MelnoLia.AMS.Host;
using MelnoLia.AMS.Host.Components;
using MelnoLia.AMS.Hubs;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;
using MelnoLia.Modules.ModuleBrowser;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Caching.Memory;
using Radzen;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets(); // Radzen's theme and script from the package, in any environment
if (builder.Configuration["Seed"] is { Length: > 0 } seedFile)
    builder.Configuration.AddJsonFile(Path.GetFullPath(seedFile), optional: false);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddRadzenComponents();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddAuthentication(ConfiguredUserHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, ConfiguredUserHandler>(ConfiguredUserHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddSignalR();
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient();

builder.Services.AddSingleton<InMemoryModuleRepository>();
builder.Services.AddSingleton<ITenantTargetPolicyClient>(sp => sp.GetRequiredService<InMemoryModuleRepository>());
builder.Services.AddSingleton<IRoleClient>(sp => sp.GetRequiredService<InMemoryModuleRepository>());
builder.Services.AddSingleton<IRoleTargetPolicyClient>(sp => sp.GetRequiredService<InMemoryModuleRepository>());
builder.Services.AddSingleton<IAgentPluginInstanceClient>(sp => sp.GetRequiredService<InMemoryModuleRepository>());
builder.Services.AddSingleton<IAgentRoleClient>(sp => sp.GetRequiredService<InMemoryModuleRepository>());
builder.Services.AddSingleton<RepositoryManager>();
builder.Services.AddSingleton<ModuleInstaller>();
builder.Services.AddSingleton<ModuleLoader>();
builder.Services.AddSingleton<IAppModule, ModuleBrowserServerModule>();

var app = builder.Build();

var store = app.Services.GetRequiredService<InMemoryModuleRepository>();
store.KnownModules.AddRange(app.Configuration.GetSection("KnownModules").Get<List<KnownModuleDto>>() ?? new());
store.AgentPlugins.AddRange(app.Configuration.GetSection("AgentPlugins").Get<List<AgentPluginInstanceDto>>() ?? new());
var cache = app.Services.GetRequiredService<IMemoryCache>();
foreach (var agent in app.Configuration.GetSection("HostServices").GetChildren())
    cache.Set(AgentHub.HostServicesCacheKey(Guid.Parse(agent.Key)), agent.Get<List<DetectedHostService>>() ?? new());

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
app.MapStaticAssets();

foreach (var module in app.Services.GetServices<IAppModule>().OfType<IServerModule>())
    module.MapEndpoints(app);

app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(ModuleBrowserServerModule).Assembly);

app.Run();

public partial class Program;

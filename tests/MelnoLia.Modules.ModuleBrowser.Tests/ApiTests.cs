/*
 * Drives the module's HTTP API end to end through a WebApplicationFactory over the Program host,
 * where the repository, installer ledger and cache are in-memory singletons. Each test instance
 * gets its own host from Host(), signed in as "admin" with the SuperAdmin role and one enabled
 * repository. Some tests use Host() to build extra hosts that are anonymous, a Viewer, an Admin,
 * or have no enabled repository. Tests seed state straight into the host's singletons (Store,
 * ModuleInstaller, IMemoryCache) or through the API itself, then read answers back as raw JSON
 * with Json and PostOk or as typed lists. The Calls table with EveryCallAnswers checks that one
 * kind of caller gets the same status from every listed endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using MelnoLia.AMS.Hubs;
using MelnoLia.AMS.Models;
using MelnoLia.AMS.Services;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.Modules.ModuleBrowser.Tests;

/// <summary>The module's HTTP API as the host program maps it, over the in-memory repository.</summary>
public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// Fixed agent id shared by the plugin, role, enable and host-service tests, so a test can seed
    /// data under it and then name it in a URL or query.
    /// </summary>
    private static readonly Guid Agent = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _http;

    public ApiTests()
    {
        // A new factory per test instance brings its own singletons, so no test sees another
        // test's installs, roles, pins or cached services.
        _factory = Host();
        _http = _factory.CreateClient();
        // CreateClient has already started the host, so this entry is added after the program's
        // startup seeding of KnownModules. Install calls for CalroDor.DevOps pass the installer's
        // known-module check only because of it.
        Store.KnownModules.Add(new KnownModuleDto("CalroDor.DevOps", "1.4.2"));
    }

    /// <summary>
    /// Disposing the factory stops the host and drops its singletons; the extra hosts built with
    /// Host() inside tests are disposed by their own using.
    /// </summary>
    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// A null user becomes an empty User:Name, which makes the sign-in handler give no result, so
    /// the caller is anonymous. Roles is a comma list. repositoryEnabled fills
    /// Repositories:0:Enabled as "True" or "False", so false leaves no enabled repository and no
    /// primary client. Example: Host(user: null) is anonymous even though it still sets SuperAdmin,
    /// because no identity is built to carry the role.
    /// </summary>
    private static WebApplicationFactory<Program> Host(string? user = "admin", bool repositoryEnabled = true, string roles = "SuperAdmin") =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("User:Name", user ?? "")
            .UseSetting("User:Roles", roles)
            .UseSetting("Repositories:0:Enabled", repositoryEnabled.ToString()));

    /// <summary>
    /// Resolved from this factory's container, so it is the same singleton the endpoints read and
    /// write; each other factory has its own.
    /// </summary>
    private InMemoryModuleRepository Store => _factory.Services.GetRequiredService<InMemoryModuleRepository>();

    /// <summary>
    /// GetProperty matches names exactly, so assertions on the result must use the camelCase names
    /// the API writes.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private async Task<JsonElement> PostOk(string url, object body)
    {
        var response = await _http.PostAsJsonAsync(url, body);
        // Fails with the URL and status in the message, so a setup step in a later test stops at
        // the failed create instead of failing later on a missing id property.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {response.StatusCode}");
        return await Json(response);
    }

    [Fact]
    public async Task Install_reports_new_repeat_unknown_and_missing_version()
    {
        // The ledger has no CalroDor.DevOps 1.4.2 entry yet, so wasAlreadyInstalled is false, and
        // the test expects the module to be reported as loaded.
        var first = await Json(await _http.PostAsync("/api/modules/install/CalroDor.DevOps?version=1.4.2", null));
        Assert.True(first.GetProperty("success").GetBoolean());
        Assert.False(first.GetProperty("wasAlreadyInstalled").GetBoolean());
        Assert.True(first.GetProperty("loaded").GetBoolean());

        // The same id and version match the first ledger entry, so the install is reported as
        // already there, and the test expects no restart to be asked for.
        var again = await Json(await _http.PostAsync("/api/modules/install/CalroDor.DevOps?version=1.4.2", null));
        Assert.True(again.GetProperty("wasAlreadyInstalled").GetBoolean());
        Assert.False(again.GetProperty("requiresRestart").GetBoolean());

        // Nobody.Knows is not among the known modules, so the installer fails with a message
        // naming the module. The test expects a 400 whose error field carries that name.
        var unknown = await _http.PostAsync("/api/modules/install/Nobody.Knows?version=1.0.0", null);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("Nobody.Knows", (await Json(unknown)).GetProperty("error").GetString());

        // Without the version query the call is expected to give 400, even though the module is
        // known.
        var noVersion = await _http.PostAsync("/api/modules/install/CalroDor.DevOps", null);
        Assert.Equal(HttpStatusCode.BadRequest, noVersion.StatusCode);
    }

    [Fact]
    public async Task Uninstall_removes_once_then_is_not_found()
    {
        await _http.PostAsync("/api/modules/install/CalroDor.DevOps?version=1.4.2", null);
        // The ledger removal finds one match and gives 204; the second delete finds none and is
        // expected to give 404.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync("/api/modules/install/CalroDor.DevOps/1.4.2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync("/api/modules/install/CalroDor.DevOps/1.4.2")).StatusCode);
    }

    [Fact]
    public async Task Catalog_lists_each_installed_module_and_the_loaded_module_once()
    {
        await _http.PostAsync("/api/modules/install/CalroDor.DevOps?version=1.4.2", null);
        // The known-module check ignores case, so this lower-case id installs. The ledger match
        // also needs the same version, so 1.5.0 adds a second entry rather than repeating the
        // first.
        await _http.PostAsync("/api/modules/install/calrodor.devops?version=1.5.0", null);

        var ids = (await Json(await _http.GetAsync("/api/modules/catalog/installed"))).EnumerateArray()
            .Select(m => m.GetProperty("moduleId").GetString()).ToList();

        // The two ledger entries, which differ in id case and version, are expected as one
        // CalroDor.DevOps row, followed by the module browser's own entry, each once and in this
        // order.
        Assert.Equal(new[] { "CalroDor.DevOps", "MelnoLia.Modules.ModuleBrowser" }, ids);
    }

    [Fact]
    public async Task Scan_counts_ledger_entries_it_has_not_seen()
    {
        // Installed through the service rather than the API, so the ledger holds one entry that no
        // scan has seen.
        await _factory.Services.GetRequiredService<ModuleInstaller>().InstallModuleAsync("CalroDor.DevOps", "1.4.2");

        // The loader remembers each ledger entry object it has counted. The first scan adds the
        // single entry and reports 1; the second finds that same object already remembered and
        // reports 0.
        Assert.Equal(1, (await Json(await _http.PostAsync("/api/modules/scan", null))).GetProperty("loadedCount").GetInt32());
        Assert.Equal(0, (await Json(await _http.PostAsync("/api/modules/scan", null))).GetProperty("loadedCount").GetInt32());
    }

    [Fact]
    public async Task Pubkey_answers_anonymous_callers_and_503_without_an_enabled_repository()
    {
        // A host with no signed-in user shows that the key is served without sign-in.
        using var anonymous = Host(user: null);
        var response = await anonymous.CreateClient().GetAsync("/api/modules/pubkey");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var rsa = RSA.Create();
        // Importing the body as SubjectPublicKeyInfo throws if it is not a valid public key, so
        // this call checks the content.
        rsa.ImportSubjectPublicKeyInfo(await response.Content.ReadAsByteArrayAsync(), out _);

        // With Repositories:0 disabled there is no primary repository, and the key request is
        // expected to give 503.
        using var none = Host(repositoryEnabled: false);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await none.CreateClient().GetAsync("/api/modules/pubkey")).StatusCode);
    }

    /// <summary>
    /// Declared before Calls so it is already set when Calls is built. Static initializers run in
    /// text order, so below Calls these URLs would carry Guid.Empty.
    /// </summary>
    private static readonly Guid Some = Guid.NewGuid();
    /// <summary>
    /// The endpoints checked for refusal, with every id slot filled by Some. Pubkey is not listed,
    /// since it is expected to answer anonymous callers.
    /// </summary>
    private static readonly (HttpMethod, string)[] Calls =
    {
        (HttpMethod.Post, "install/X?version=1.0.0"), (HttpMethod.Delete, "install/X/1.0.0"),
        (HttpMethod.Get, "catalog/installed"), (HttpMethod.Post, "scan"),
        (HttpMethod.Get, "policies"), (HttpMethod.Post, "policies"), (HttpMethod.Put, $"policies/{Some}"),
        (HttpMethod.Delete, $"policies/{Some}"), (HttpMethod.Get, "policies/known-modules"),
        (HttpMethod.Get, "roles"), (HttpMethod.Post, "roles"), (HttpMethod.Put, $"roles/{Some}"), (HttpMethod.Delete, $"roles/{Some}"),
        (HttpMethod.Get, "role-policies"), (HttpMethod.Post, "role-policies"),
        (HttpMethod.Put, $"role-policies/{Some}"), (HttpMethod.Delete, $"role-policies/{Some}"),
        (HttpMethod.Get, "agent-plugins"), (HttpMethod.Post, "agents/enable"),
        (HttpMethod.Get, $"agents/{Some}/roles"), (HttpMethod.Post, $"agents/{Some}/roles/{Some}"),
        (HttpMethod.Delete, $"agents/{Some}/roles/{Some}"), (HttpMethod.Post, $"agents/{Some}/enable-for-agent"),
        (HttpMethod.Get, $"agents/{Some}/host-services"),
    };

    /// <summary>
    /// Each call is sent with no body, yet every one must give the expected status, including calls
    /// that would need a body or an existing id. The failure message names the method and URL.
    /// </summary>
    private static async Task EveryCallAnswers(HttpClient http, HttpStatusCode expected)
    {
        foreach (var (method, url) in Calls)
        {
            var response = await http.SendAsync(new HttpRequestMessage(method, "/api/modules/" + url));
            Assert.True(response.StatusCode == expected, $"{method} {url}: {response.StatusCode}");
        }
    }

    [Fact]
    public async Task Every_other_endpoint_refuses_an_anonymous_caller()
    {
        using var anonymous = Host(user: null);
        var http = anonymous.CreateClient();
        // No user name is configured, so every listed call is expected to give 401.
        await EveryCallAnswers(http, HttpStatusCode.Unauthorized);
        // The agent hub's negotiate step is expected to refuse an anonymous caller as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/hubs/agent/negotiate?negotiateVersion=1", null)).StatusCode);
    }

    [Fact]
    public async Task Every_endpoint_but_pubkey_refuses_a_signed_in_caller_who_is_not_an_admin()
    {
        using var viewer = Host(user: "bob", roles: "Viewer");
        // X is made known so that install/X would succeed and leave a ledger entry if it were not
        // refused; the empty ledger check below shows it was stopped.
        viewer.Services.GetRequiredService<InMemoryModuleRepository>().KnownModules.Add(new KnownModuleDto("X", "1.0.0"));
        var http = viewer.CreateClient();
        await EveryCallAnswers(http, HttpStatusCode.Forbidden);
        Assert.Empty(viewer.Services.GetRequiredService<ModuleInstaller>().GetInstalledModules());

        // A separate host whose user has the Admin role instead of SuperAdmin needs its own known
        // X. Installing it there is expected to succeed.
        using var admin = Host(roles: "Admin");
        admin.Services.GetRequiredService<InMemoryModuleRepository>().KnownModules.Add(new KnownModuleDto("X", "1.0.0"));
        Assert.Equal(HttpStatusCode.OK, (await admin.CreateClient().PostAsync("/api/modules/install/X?version=1.0.0", null)).StatusCode);
    }

    [Fact]
    public async Task Agent_hub_negotiates_for_a_signed_in_caller()
    {
        // The default host's SuperAdmin user is expected to pass the hub's negotiate step.
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/hubs/agent/negotiate?negotiateVersion=1", null)).StatusCode);
    }

    [Fact]
    public async Task Policies_create_find_by_part_of_module_id_update_and_delete()
    {
        var tenant = Guid.NewGuid();
        var created = await PostOk("/api/modules/policies", new CreateTenantTargetPolicyRequest(tenant, "CalroDor.DevOps", "1.4.2", "stable"));
        var id = created.GetProperty("id").GetGuid();

        // The moduleId filter matches any part of the id, ignoring case, so "devops" finds
        // CalroDor.DevOps. Together with the tenant filter, the new policy is the single hit.
        var found = await _http.GetFromJsonAsync<List<TenantTargetPolicyDto>>($"/api/modules/policies?tenantId={tenant}&moduleId=devops");
        Assert.Equal(id, Assert.Single(found!).Id);
        // platformOnly keeps only policies without a tenant, and the one made here has a tenant,
        // so the list is empty.
        Assert.Empty((await _http.GetFromJsonAsync<List<TenantTargetPolicyDto>>("/api/modules/policies?platformOnly=true"))!);

        var updated = await _http.PutAsJsonAsync($"/api/modules/policies/{id}", new UpdateTenantTargetPolicyRequest("1.5.0"));
        Assert.Equal("1.5.0", (await Json(updated)).GetProperty("requiredVersion").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/api/modules/policies/{id}")).StatusCode);
        // The first delete removes the row and gives 204; the second removes nothing and is
        // expected to give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync($"/api/modules/policies/{id}")).StatusCode);
    }

    [Fact]
    public async Task Known_modules_come_from_the_repository()
    {
        var known = await _http.GetFromJsonAsync<List<KnownModuleDto>>("/api/modules/policies/known-modules");
        // The constructor's entry is the only known module expected, listed with its latest
        // version.
        Assert.Equal(new KnownModuleDto("CalroDor.DevOps", "1.4.2"), Assert.Single(known!));
    }

    [Fact]
    public async Task Roles_create_search_update_and_delete()
    {
        // A null tenant makes this a platform role.
        var id = (await PostOk("/api/modules/roles", new CreateRoleRequest(null, "web-servers", "Public web"))).GetProperty("id").GetGuid();
        await PostOk("/api/modules/roles", new CreateRoleRequest(Guid.NewGuid(), "dns", null));

        // The name search ignores case and matches any part of the name, so WEB finds web-servers
        // and not dns.
        var hits = await _http.GetFromJsonAsync<List<RoleDto>>("/api/modules/roles?nameSearch=WEB");
        Assert.Equal(id, Assert.Single(hits!).Id);
        // platformOnly keeps roles without a tenant: web-servers has none, while dns was given a
        // tenant.
        Assert.Single((await _http.GetFromJsonAsync<List<RoleDto>>("/api/modules/roles?platformOnly=true"))!);

        var updated = await _http.PutAsJsonAsync($"/api/modules/roles/{id}", new UpdateRoleRequest("edge", "Edge nodes"));
        Assert.Equal("edge", (await Json(updated)).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/api/modules/roles/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync($"/api/modules/roles/{id}")).StatusCode);
    }

    [Fact]
    public async Task Role_policies_create_list_by_role_update_and_delete()
    {
        var role = (await PostOk("/api/modules/roles", new CreateRoleRequest(null, "web", null))).GetProperty("id").GetGuid();
        var id = (await PostOk("/api/modules/role-policies", new CreateRoleTargetPolicyRequest(role, "technitium", "1.0.0", "beta"))).GetProperty("id").GetGuid();

        // The channel is compared ignoring case, so BETA finds the pin stored as beta.
        var pins = await _http.GetFromJsonAsync<List<RoleTargetPolicyDto>>($"/api/modules/role-policies?roleId={role}&channel=BETA");
        Assert.Equal(id, Assert.Single(pins!).Id);

        var updated = await _http.PutAsJsonAsync($"/api/modules/role-policies/{id}", new UpdateRoleTargetPolicyRequest("1.1.0"));
        Assert.Equal("1.1.0", (await Json(updated)).GetProperty("requiredVersion").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/api/modules/role-policies/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync($"/api/modules/role-policies/{id}")).StatusCode);
    }

    [Fact]
    public async Task Agent_plugins_filter_by_name_part_state_and_agent()
    {
        var seen = DateTime.UtcNow;
        // Two plugins on Agent, one Active and one Stale, and one Stale plugin on another agent,
        // added straight to the list the endpoint reads.
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Agent, "web-01", "MelnoLia.Agent.Plugins.Docker", "2.1.0", AgentPluginInstanceState.Active, seen, "h1"));
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Agent, "web-01", "MelnoLia.Agent.Plugins.Acme", "0.9.0", AgentPluginInstanceState.Stale, seen, "h2"));
        Store.AgentPlugins.Add(new AgentPluginInstanceDto(Guid.NewGuid(), "db-01", "MelnoLia.Agent.Plugins.Dns", "1.0.0", AgentPluginInstanceState.Stale, seen, "h3"));

        async Task<string[]> Names(string query) => (await _http.GetFromJsonAsync<List<AgentPluginInstanceDto>>("/api/modules/agent-plugins" + query))!
            .Select(p => p.PluginName).ToArray();

        Assert.Equal(3, (await Names("")).Length);
        // "docker" matches part of the Docker plugin name regardless of case.
        Assert.Equal(new[] { "MelnoLia.Agent.Plugins.Docker" }, await Names("?pluginName=docker"));
        // Both filters must hold. Acme is Stale on Agent; Dns is Stale but on another agent;
        // Docker is on Agent but Active.
        Assert.Equal(new[] { "MelnoLia.Agent.Plugins.Acme" }, await Names($"?state=Stale&agentId={Agent}"));
    }

    [Fact]
    public async Task Agents_enable_creates_a_tenant_policy_on_stable_when_no_channel_is_given()
    {
        var tenant = Guid.NewGuid();
        // The body names no channel, and the test expects the created tenant policy on stable for
        // the given tenant.
        var created = await PostOk("/api/modules/agents/enable", new { moduleId = "MelnoLia.Agent.Plugins.Dns", version = "1.0.0", tenantId = tenant });
        Assert.Equal("stable", created.GetProperty("channel").GetString());
        Assert.Equal(tenant, created.GetProperty("tenantId").GetGuid());
    }

    [Fact]
    public async Task Agent_roles_attach_list_and_detach()
    {
        var role = (await PostOk("/api/modules/roles", new CreateRoleRequest(null, "web", null))).GetProperty("id").GetGuid();

        // Attaching to a role id that no role has is refused, and the test expects 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync($"/api/modules/agents/{Agent}/roles/{Guid.NewGuid()}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _http.PostAsync($"/api/modules/agents/{Agent}/roles/{role}", null)).StatusCode);
        Assert.Equal(role, Assert.Single((await _http.GetFromJsonAsync<List<RoleDto>>($"/api/modules/agents/{Agent}/roles"))!).Id);

        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"/api/modules/agents/{Agent}/roles/{role}")).StatusCode);
        // Detach removes the agent-role pair once; the second detach finds no pair and is expected
        // to give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.DeleteAsync($"/api/modules/agents/{Agent}/roles/{role}")).StatusCode);
    }

    [Fact]
    public async Task Enable_for_agent_makes_the_auto_role_once_pins_once_and_attaches()
    {
        var body = new { moduleId = "MelnoLia.Agent.Plugins.Docker", version = "2.1.0" };
        var first = (await PostOk($"/api/modules/agents/{Agent}/enable-for-agent", body)).GetProperty("roleId").GetGuid();
        // The same request twice is expected to return the same role id.
        var second = (await PostOk($"/api/modules/agents/{Agent}/enable-for-agent", body)).GetProperty("roleId").GetGuid();

        Assert.Equal(first, second);
        // Only one role exists afterwards, named auto: followed by the module id, so the second
        // call reused it rather than making another.
        Assert.Equal("auto:MelnoLia.Agent.Plugins.Docker", Assert.Single((await _http.GetFromJsonAsync<List<RoleDto>>("/api/modules/roles"))!).Name);
        // The role is expected to hold one pin. The store refuses a second create for the same
        // role, module and channel, so the repeated call must not have made a second pin.
        var pin = Assert.Single((await _http.GetFromJsonAsync<List<RoleTargetPolicyDto>>($"/api/modules/role-policies?roleId={first}"))!);
        // With no channel in the body, the pin is on stable, at the requested version.
        Assert.Equal(("stable", "2.1.0"), (pin.Channel, pin.RequiredVersion));
        // The agent is expected to have exactly this role attached after both calls.
        Assert.Equal(first, Assert.Single((await _http.GetFromJsonAsync<List<RoleDto>>($"/api/modules/agents/{Agent}/roles"))!).Id);
    }

    [Fact]
    public async Task Enable_for_agent_uses_an_explicit_role()
    {
        var role = (await PostOk("/api/modules/roles", new CreateRoleRequest(null, "web", null))).GetProperty("id").GetGuid();

        var result = await PostOk($"/api/modules/agents/{Agent}/enable-for-agent",
            new { moduleId = "MelnoLia.Agent.Plugins.Docker", version = "2.1.0", channel = "beta", roleId = role });

        Assert.Equal(role, result.GetProperty("roleId").GetGuid());
        // Only the role made above exists, so giving roleId means no auto role is created.
        Assert.Single((await _http.GetFromJsonAsync<List<RoleDto>>("/api/modules/roles"))!);
        // The pin takes its channel from the body, beta, instead of stable.
        Assert.Equal("beta", Assert.Single((await _http.GetFromJsonAsync<List<RoleTargetPolicyDto>>($"/api/modules/role-policies?roleId={role}"))!).Channel);
    }

    [Fact]
    public async Task Host_services_come_from_the_memory_cache()
    {
        // Seeds the cache under the key built by AgentHub.HostServicesCacheKey, the same key the
        // program's startup uses for seeded host services.
        _factory.Services.GetRequiredService<IMemoryCache>().Set(AgentHub.HostServicesCacheKey(Agent),
            new List<DetectedHostService> { new("nginx", "1.24", "running") });

        var services = await _http.GetFromJsonAsync<List<DetectedHostService>>($"/api/modules/agents/{Agent}/host-services");
        Assert.Equal(new DetectedHostService("nginx", "1.24", "running"), Assert.Single(services!));
        // An agent with nothing cached is expected to give an empty list rather than an error
        // status.
        Assert.Empty((await _http.GetFromJsonAsync<List<DetectedHostService>>($"/api/modules/agents/{Guid.NewGuid()}/host-services"))!);
    }
}

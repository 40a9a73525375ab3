/*
 * Exposes the module browser's server-side HTTP API under /api/modules, plus a SignalR hub for
 * agents. Each handler takes its services by injection and mostly passes the request straight to
 * an installer, loader, repository client or policy/role client, then turns the result into an
 * HTTP status. Installing a module can trigger a scan that loads it at once. The enable-for-agent
 * route chains several clients in a fixed order: find or create a role, ensure a role policy
 * exists, then attach the role to the agent. Host-service data is only read here, from an
 * in-memory cache under a key built by AgentHub.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using MelnoLia.AMS.Interfaces;
using MelnoLia.AMS.Services;
using MelnoLia.AMS.Hubs;
using MelnoLia.AMS.Models;
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.Modules.ModuleBrowser;

/// <summary>
/// Adds server routes to the browser module by implementing IServerModule; all registration happens
/// in MapEndpoints.
/// </summary>
public class ModuleBrowserServerModule : ModuleBrowserModule, IServerModule
{
    /// <summary>
    /// Route values come from the path templates; other simple parameters bind from the query
    /// string, and clients and services are resolved per request.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder app)
    {
        // Admin and SuperAdmin only, as on the module's pages.
        var group = app.MapGroup("/api/modules")
           .RequireAuthorization(policy => policy.RequireRole("Admin", "SuperAdmin"));

        // Since version is not in the route template, it is read from the query string, as in
        // /install/abc?version=1.2.0.
        group.MapPost("/install/{id}", async (string id, string version, ModuleInstaller installer, ModuleLoader loader) =>
        {
            var result = await installer.InstallModuleAsync(id, version);
            // An install failure becomes a 400 carrying the installer's error message, and no scan
            // is run.
            if (!result.IsSuccess) return Results.BadRequest(new { error = result.ErrorMessage });

            var loaded = 0;
            // The scan runs only for a fresh install, so reinstalling an existing module does not
            // rescan the modules folder.
            if (!result.WasAlreadyInstalled)
            {
                loaded = await loader.ScanForNewModulesAsync();
            }

            // A fresh install whose scan loads nothing reports requiresRestart; for example a scan
            // count of 0 gives loaded false and requiresRestart true, while an already installed
            // module gives both false.
            return Results.Ok(new
            {
                success = true,
                wasAlreadyInstalled = result.WasAlreadyInstalled,
                loaded = loaded > 0,
                requiresRestart = loaded == 0 && !result.WasAlreadyInstalled,
                installPath = result.InstallPath
            });
        });

        // Uninstall needs both id and version in the path and returns 404 when the installer
        // reports false.
        group.MapDelete("/install/{id}/{version}", async (string id, string version, ModuleInstaller installer) =>
        {
            var success = await installer.UninstallModuleAsync(id, version);
            return success ? Results.NoContent() : Results.NotFound();
        });

        // Unified installed list: merges the installer's ledger with the modules already loaded,
        // one entry per module id.
        group.MapGet("/catalog/installed", (ModuleInstaller installer, IEnumerable<IAppModule> loadedModules) =>
        {
            // Installer records are listed first so they take precedence in the merge below.
            var fromInstaller = installer.GetInstalledModules();

            // Loaded modules are keyed by their assembly name, falling back to m.Name when that is
            // null; InstalledDate.MinValue stands for no known install date.
            var fromLoader = loadedModules.Select(m => new InstalledModule
            {
                ModuleId = m.GetType().Assembly.GetName().Name ?? m.Name,
                Version = m.Version.ToString(),
                InstallPath = "(built-in)",
                InstalledDate = DateTime.MinValue,
            });

            // DistinctBy keeps the first entry per id, ignoring case, so installer "Foo" and
            // loaded "foo" yield only the installer's record.
            var merged = fromInstaller.Concat(fromLoader)
                .DistinctBy(m => m.ModuleId, StringComparer.OrdinalIgnoreCase);
            return Results.Ok(merged);
        });

        group.MapPost("/scan", async (ModuleLoader loader) =>
        {
            // A manual scan returns how many new modules the loader loaded.
            var count = await loader.ScanForNewModulesAsync();
            return Results.Ok(new { loadedCount = count });
        });

        // Serves the primary repository's public key; open to anonymous callers.
        group.MapGet("/pubkey", async (RepositoryManager repos) =>
        {
            // Both a missing primary repository and a null or empty key give a 503 rather than an
            // empty body.
            var client = repos.GetPrimaryClient();
            if (client is null)
                return Results.Problem("No module repository configured", statusCode: StatusCodes.Status503ServiceUnavailable);

            var pub = await client.GetPublicKeyAsync();
            if (pub is null || pub.Length == 0)
                return Results.Problem("Repository public key unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);

            // The key is returned as raw bytes; AllowAnonymous lifts the group's role requirement
            // for this route only.
            return Results.Bytes(pub, "application/octet-stream");
        }).AllowAnonymous();

        // Per-tenant target policies, proxied to the module repository.
        group.MapGet("/policies", async (
            ITenantTargetPolicyClient policies,
            Guid? tenantId,
            bool? platformOnly,
            string? channel,
            string? moduleId,
            CancellationToken ct) => Results.Ok(
                await policies.ListAsync(tenantId, platformOnly ?? false, channel, moduleId, ct)));

        // Modules already registered in the repository.
        group.MapGet("/policies/known-modules", async (ITenantTargetPolicyClient policies, CancellationToken ct)
            => Results.Ok(await policies.ListKnownModulesAsync(ct)));

        // The 201 Location header is built from the Id the repository assigns to the created
        // policy.
        group.MapPost("/policies", async (
            CreateTenantTargetPolicyRequest body,
            ITenantTargetPolicyClient policies,
            CancellationToken ct) =>
        {
            var created = await policies.CreateAsync(body, ct);
            return Results.Created($"/api/modules/policies/{created.Id}", created);
        });

        // The guid route constraint makes a non-GUID id fail to match this route at all.
        group.MapPut("/policies/{id:guid}", async (
            Guid id,
            UpdateTenantTargetPolicyRequest body,
            ITenantTargetPolicyClient policies,
            CancellationToken ct) => Results.Ok(await policies.UpdateAsync(id, body, ct)));

        // Delete maps the client's boolean to 204 on success or 404 otherwise.
        group.MapDelete("/policies/{id:guid}", async (Guid id, ITenantTargetPolicyClient policies, CancellationToken ct) =>
            await policies.DeleteAsync(id, ct) ? Results.NoContent() : Results.NotFound());

        // ===== Agent Manager — Platform-wide roles =====

        group.MapGet("/roles", async (
            IRoleClient roles,
            Guid? tenantId,
            bool? platformOnly,
            string? nameSearch,
            CancellationToken ct) => Results.Ok(
                await roles.ListAsync(tenantId, platformOnly ?? false, nameSearch, ct)));

        // Role creation answers 201 with a Location built from the new role's Id.
        group.MapPost("/roles", async (
            CreateRoleRequest body,
            IRoleClient roles,
            CancellationToken ct) =>
        {
            var created = await roles.CreateAsync(body, ct);
            return Results.Created($"/api/modules/roles/{created.Id}", created);
        });

        // Updates pass the client's returned object straight back with 200.
        group.MapPut("/roles/{id:guid}", async (
            Guid id,
            UpdateRoleRequest body,
            IRoleClient roles,
            CancellationToken ct) => Results.Ok(await roles.UpdateAsync(id, body, ct)));

        // Same 204/404 mapping as the other deletes.
        group.MapDelete("/roles/{id:guid}", async (Guid id, IRoleClient roles, CancellationToken ct) =>
            await roles.DeleteAsync(id, ct) ? Results.NoContent() : Results.NotFound());

        // ===== Agent Manager — Role target policies =====

        group.MapGet("/role-policies", async (
            IRoleTargetPolicyClient rolePolicies,
            Guid? roleId,
            Guid? tenantId,
            bool? platformOnly,
            string? channel,
            string? moduleId,
            CancellationToken ct) => Results.Ok(
                await rolePolicies.ListAsync(roleId, tenantId, platformOnly ?? false, channel, moduleId, ct)));

        // Role target policies follow the same create pattern, keyed by the created Id.
        group.MapPost("/role-policies", async (
            CreateRoleTargetPolicyRequest body,
            IRoleTargetPolicyClient rolePolicies,
            CancellationToken ct) =>
        {
            var created = await rolePolicies.CreateAsync(body, ct);
            return Results.Created($"/api/modules/role-policies/{created.Id}", created);
        });

        // Updates a role policy by its GUID and returns the updated object.
        group.MapPut("/role-policies/{id:guid}", async (
            Guid id,
            UpdateRoleTargetPolicyRequest body,
            IRoleTargetPolicyClient rolePolicies,
            CancellationToken ct) => Results.Ok(await rolePolicies.UpdateAsync(id, body, ct)));

        // Deletes a role policy, 204 or 404.
        group.MapDelete("/role-policies/{id:guid}", async (Guid id, IRoleTargetPolicyClient rolePolicies, CancellationToken ct) =>
            await rolePolicies.DeleteAsync(id, ct) ? Results.NoContent() : Results.NotFound());

        // ===== Agent Manager — Agent Plugin Instances (rollout history) =====

        group.MapGet("/agent-plugins", async (
            IAgentPluginInstanceClient instances,
            Guid? tenantId,
            string? pluginName,
            AgentPluginInstanceState? state,
            Guid? agentId,
            CancellationToken ct) => Results.Ok(
                await instances.ListAsync(tenantId, pluginName, state, agentId, ct)));

        // ===== Agent Manager — dynamic per-agent role binding =====

        // Creates a tenant target policy for the module, on the "stable" channel unless one is given.
        group.MapPost("/agents/enable", async (
            EnableAgentPluginRequest body,
            ITenantTargetPolicyClient policies,
            CancellationToken ct) =>
        {
            // Only tenant, module, version and channel are copied from the body, and a null
            // channel becomes "stable".
            var created = await policies.CreateAsync(new CreateTenantTargetPolicyRequest(
                body.TenantId, body.ModuleId, body.Version, body.Channel ?? "stable"), ct);
            return Results.Created($"/api/modules/policies/{created.Id}", created);
        });

        // Lists the roles currently bound to one agent.
        group.MapGet("/agents/{agentId:guid}/roles", async (Guid agentId, IAgentRoleClient agentRoles, CancellationToken ct)
            => Results.Ok(await agentRoles.ListForAgentAsync(agentId, ct)));

        // Attach returns 404 when the client reports false.
        group.MapPost("/agents/{agentId:guid}/roles/{roleId:guid}", async (Guid agentId, Guid roleId, IAgentRoleClient agentRoles, CancellationToken ct) =>
            await agentRoles.AttachAsync(agentId, roleId, ct) ? Results.NoContent() : Results.NotFound());

        // Detach follows the same 204/404 mapping.
        group.MapDelete("/agents/{agentId:guid}/roles/{roleId:guid}", async (Guid agentId, Guid roleId, IAgentRoleClient agentRoles, CancellationToken ct) =>
            await agentRoles.DetachAsync(agentId, roleId, ct) ? Results.NoContent() : Results.NotFound());

        // Each step depends on the roleId from the previous one, so the order cannot change;
        // calling again reuses the role and the matching policy.
        group.MapPost("/agents/{agentId:guid}/enable-for-agent", async (
            Guid agentId,
            EnableForAgentRequest body,
            IRoleClient roles,
            IRoleTargetPolicyClient rolePolicies,
            IAgentRoleClient agentRoles,
            CancellationToken ct) =>
        {
            // The same defaulted channel drives both the policy lookup and any policy creation.
            var channel = body.Channel ?? "stable";
            // 1) Resolve / create the per-agent auto role
            Guid roleId;
            // An explicit RoleId is used as given, without any lookup or check.
            if (body.RoleId is { } explicitRoleId)
            {
                roleId = explicitRoleId;
            }
            else
            {
                // The auto role name is "auto:" followed by the module id, for example
                // "auto:backup".
                var autoName = "auto:" + body.ModuleId;
                // The name search may return near matches, so only an exact, case-insensitive name
                // match is treated as the existing role.
                var existing = (await roles.ListAsync(null, false, autoName, ct))
                    .FirstOrDefault(r => string.Equals(r.Name, autoName, StringComparison.OrdinalIgnoreCase));
                // If no such role exists, one is created with a null first argument and the
                // generated name.
                roleId = existing?.Id
                    ?? (await roles.CreateAsync(new CreateRoleRequest(null, autoName, $"Auto-generated per-agent role for {body.ModuleId}"), ct)).Id;
            }

            // 2) Ensure a policy links that role to the module + channel
            var rolePolicyHits = await rolePolicies.ListAsync(roleId, null, false, null, body.ModuleId, ct);
            // Existing policies for the role and module are matched by channel alone; their
            // version is not compared.
            var rolePolicy = rolePolicyHits.FirstOrDefault(p =>
                string.Equals(p.Channel, channel, StringComparison.OrdinalIgnoreCase));
            if (rolePolicy is null)
            {
                // A policy is created only when none matches the channel, so repeat calls add no
                // duplicates.
                await rolePolicies.CreateAsync(new CreateRoleTargetPolicyRequest(
                    roleId, body.ModuleId, body.Version, channel), ct);
            }

            // 3) Attach the Role to this Agent
            if (!await agentRoles.AttachAsync(agentId, roleId, ct)) return Results.NotFound();

            // The response reports which role was bound, including a newly created one.
            return Results.Ok(new { agentId, roleId });
        });

        // Detected host services for an agent, read from the in-memory cache.
        group.MapGet("/agents/{agentId:guid}/host-services", (Guid agentId, IMemoryCache? cache) =>
        {
            // When no IMemoryCache is resolved, the route answers with an empty list rather than
            // an error.
            if (cache is null) return Results.Ok(Array.Empty<DetectedHostService>());
            // The key must match the one AgentHub writes under, so both sides use
            // AgentHub.HostServicesCacheKey.
            var key = AgentHub.HostServicesCacheKey(agentId);
            var services = cache.Get<IReadOnlyList<DetectedHostService>>(key);
            // A cache miss also yields an empty list.
            return Results.Ok(services ?? Array.Empty<DetectedHostService>());
        });

        // The hub is mapped on app, not the group, so it sits outside /api/modules and needs only
        // an authenticated user, not the Admin roles.
        app.MapHub<AgentHub>("/hubs/agent")
           .RequireAuthorization();
    }
}

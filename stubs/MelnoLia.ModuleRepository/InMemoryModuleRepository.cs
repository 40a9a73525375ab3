// Replacement of the module-repository service: one in-memory store behind the five client
// interfaces. Publishers' known modules and agents' plugin reports are added by the host's seed.
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

public sealed class InMemoryModuleRepository
    : ITenantTargetPolicyClient, IRoleClient, IRoleTargetPolicyClient, IAgentPluginInstanceClient, IAgentRoleClient
{
    private readonly object _lock = new();
    private readonly List<TenantTargetPolicyDto> _policies = new();
    private readonly List<RoleDto> _roles = new();
    private readonly List<RoleTargetPolicyDto> _rolePolicies = new();
    private readonly HashSet<(Guid AgentId, Guid RoleId)> _agentRoles = new();

    public List<KnownModuleDto> KnownModules { get; } = new();
    public List<AgentPluginInstanceDto> AgentPlugins { get; } = new();

    private T Locked<T>(Func<T> read)
    {
        lock (_lock) return read();
    }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Has(string value, string? part) =>
        string.IsNullOrEmpty(part) || value.Contains(part, StringComparison.OrdinalIgnoreCase);

    private static void Replace<T>(List<T> rows, Func<T, bool> match, Func<T, T> change, out T updated)
    {
        var index = rows.FindIndex(r => match(r));
        if (index < 0) throw new KeyNotFoundException("No such row.");
        updated = rows[index] = change(rows[index]);
    }

    // ===== Tenant target policies =====

    Task<IReadOnlyList<TenantTargetPolicyDto>> ITenantTargetPolicyClient.ListAsync(
        Guid? applicationId, bool filterPlatformDefaults, string? channel, string? moduleId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<TenantTargetPolicyDto>>(Locked(() => _policies
            .Where(p => applicationId is null || p.TenantId == applicationId)
            .Where(p => !filterPlatformDefaults || p.IsPlatformDefault)
            .Where(p => channel is null || Same(p.Channel, channel))
            .Where(p => Has(p.ModuleId, moduleId))
            .ToList()));

    Task<IReadOnlyList<KnownModuleDto>> ITenantTargetPolicyClient.ListKnownModulesAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<KnownModuleDto>>(Locked(() => KnownModules.ToList()));

    Task<TenantTargetPolicyDto> ITenantTargetPolicyClient.CreateAsync(CreateTenantTargetPolicyRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            if (_policies.Any(p => p.TenantId == request.TenantId && p.ModuleId == request.ModuleId && Same(p.Channel, request.Channel)))
                throw new InvalidOperationException($"A policy for {request.ModuleId} @ {request.Channel} already exists in this scope.");
            var created = new TenantTargetPolicyDto(Guid.NewGuid(), request.TenantId, request.ModuleId,
                request.RequiredVersion, request.Channel, DateTime.UtcNow);
            _policies.Add(created);
            return created;
        }));

    Task<TenantTargetPolicyDto> ITenantTargetPolicyClient.UpdateAsync(Guid id, UpdateTenantTargetPolicyRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            Replace(_policies, p => p.Id == id, p => p with { RequiredVersion = request.RequiredVersion, UpdatedAt = DateTime.UtcNow }, out var updated);
            return updated;
        }));

    Task<bool> ITenantTargetPolicyClient.DeleteAsync(Guid id, CancellationToken ct) =>
        Task.FromResult(Locked(() => _policies.RemoveAll(p => p.Id == id) > 0));

    // ===== Roles =====

    Task<IReadOnlyList<RoleDto>> IRoleClient.ListAsync(Guid? tenantId, bool platformOnly, string? nameSearch, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<RoleDto>>(Locked(() => _roles
            .Where(r => tenantId is null || r.TenantId == tenantId)
            .Where(r => !platformOnly || r.IsPlatformDefault)
            .Where(r => Has(r.Name, nameSearch))
            .ToList()));

    Task<RoleDto?> IRoleClient.GetAsync(Guid id, CancellationToken ct) =>
        Task.FromResult(Locked(() => _roles.FirstOrDefault(r => r.Id == id)));

    Task<RoleDto> IRoleClient.CreateAsync(CreateRoleRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            var created = new RoleDto(Guid.NewGuid(), request.TenantId, request.Name, request.Description);
            _roles.Add(created);
            return created;
        }));

    Task<RoleDto> IRoleClient.UpdateAsync(Guid id, UpdateRoleRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            Replace(_roles, r => r.Id == id, r => r with { Name = request.Name, Description = request.Description }, out var updated);
            return updated;
        }));

    Task<bool> IRoleClient.DeleteAsync(Guid id, CancellationToken ct) =>
        Task.FromResult(Locked(() => _roles.RemoveAll(r => r.Id == id) > 0));

    // ===== Role target policies (pins) =====

    Task<IReadOnlyList<RoleTargetPolicyDto>> IRoleTargetPolicyClient.ListAsync(
        Guid? roleId, Guid? tenantId, bool platformOnly, string? channel, string? moduleId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<RoleTargetPolicyDto>>(Locked(() => _rolePolicies
            .Where(p => roleId is null || p.RoleId == roleId)
            .Where(p => tenantId is null || _roles.Any(r => r.Id == p.RoleId && r.TenantId == tenantId))
            .Where(p => !platformOnly || _roles.Any(r => r.Id == p.RoleId && r.IsPlatformDefault))
            .Where(p => channel is null || Same(p.Channel, channel))
            .Where(p => moduleId is null || p.ModuleId == moduleId)
            .ToList()));

    Task<RoleTargetPolicyDto> IRoleTargetPolicyClient.CreateAsync(CreateRoleTargetPolicyRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            if (_rolePolicies.Any(p => p.RoleId == request.RoleId && p.ModuleId == request.ModuleId && Same(p.Channel, request.Channel)))
                throw new InvalidOperationException($"A pin for {request.ModuleId} @ {request.Channel} already exists on this role.");
            var created = new RoleTargetPolicyDto(Guid.NewGuid(), request.RoleId, request.ModuleId,
                request.RequiredVersion, request.Channel, DateTime.UtcNow);
            _rolePolicies.Add(created);
            return created;
        }));

    Task<RoleTargetPolicyDto> IRoleTargetPolicyClient.UpdateAsync(Guid id, UpdateRoleTargetPolicyRequest request, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            Replace(_rolePolicies, p => p.Id == id, p => p with { RequiredVersion = request.RequiredVersion, UpdatedAt = DateTime.UtcNow }, out var updated);
            return updated;
        }));

    Task<bool> IRoleTargetPolicyClient.DeleteAsync(Guid id, CancellationToken ct) =>
        Task.FromResult(Locked(() => _rolePolicies.RemoveAll(p => p.Id == id) > 0));

    // ===== Agent plugin instances =====

    Task<IReadOnlyList<AgentPluginInstanceDto>> IAgentPluginInstanceClient.ListAsync(
        Guid? tenantId, string? pluginNameSearch, AgentPluginInstanceState? state, Guid? agentId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AgentPluginInstanceDto>>(Locked(() => AgentPlugins
            .Where(i => tenantId is null || i.TenantId == tenantId)
            .Where(i => Has(i.PluginName, pluginNameSearch))
            .Where(i => state is null || i.State == state)
            .Where(i => agentId is null || i.AgentId == agentId)
            .ToList()));

    // ===== Agent ↔ role attachments =====

    Task<IReadOnlyList<RoleDto>> IAgentRoleClient.ListForAgentAsync(Guid agentId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<RoleDto>>(Locked(() =>
            _roles.Where(r => _agentRoles.Contains((agentId, r.Id))).ToList()));

    Task<bool> IAgentRoleClient.AttachAsync(Guid agentId, Guid roleId, CancellationToken ct) =>
        Task.FromResult(Locked(() =>
        {
            if (!_roles.Any(r => r.Id == roleId)) return false;
            _agentRoles.Add((agentId, roleId));
            return true;
        }));

    Task<bool> IAgentRoleClient.DetachAsync(Guid agentId, Guid roleId, CancellationToken ct) =>
        Task.FromResult(Locked(() => _agentRoles.Remove((agentId, roleId))));
}

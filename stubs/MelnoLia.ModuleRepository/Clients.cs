// Replacement of the module-repository client interfaces; InMemoryModuleRepository serves them.
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.ModuleRepository.Services;

public interface ITenantTargetPolicyClient
{
    Task<IReadOnlyList<TenantTargetPolicyDto>> ListAsync(Guid? applicationId = null, bool filterPlatformDefaults = false,
        string? channel = null, string? moduleId = null, CancellationToken ct = default);
    Task<IReadOnlyList<KnownModuleDto>> ListKnownModulesAsync(CancellationToken ct = default);
    Task<TenantTargetPolicyDto> CreateAsync(CreateTenantTargetPolicyRequest request, CancellationToken ct = default);
    Task<TenantTargetPolicyDto> UpdateAsync(Guid id, UpdateTenantTargetPolicyRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IRoleClient
{
    Task<IReadOnlyList<RoleDto>> ListAsync(Guid? tenantId = null, bool platformOnly = false,
        string? nameSearch = null, CancellationToken ct = default);
    Task<RoleDto?> GetAsync(Guid id, CancellationToken ct = default);
    Task<RoleDto> CreateAsync(CreateRoleRequest request, CancellationToken ct = default);
    Task<RoleDto> UpdateAsync(Guid id, UpdateRoleRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IRoleTargetPolicyClient
{
    Task<IReadOnlyList<RoleTargetPolicyDto>> ListAsync(Guid? roleId = null, Guid? tenantId = null, bool platformOnly = false,
        string? channel = null, string? moduleId = null, CancellationToken ct = default);
    Task<RoleTargetPolicyDto> CreateAsync(CreateRoleTargetPolicyRequest request, CancellationToken ct = default);
    Task<RoleTargetPolicyDto> UpdateAsync(Guid id, UpdateRoleTargetPolicyRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IAgentPluginInstanceClient
{
    Task<IReadOnlyList<AgentPluginInstanceDto>> ListAsync(Guid? tenantId = null, string? pluginNameSearch = null,
        AgentPluginInstanceState? state = null, Guid? agentId = null, CancellationToken ct = default);
}

public interface IAgentRoleClient
{
    Task<IReadOnlyList<RoleDto>> ListForAgentAsync(Guid agentId, CancellationToken ct = default);
    Task<bool> AttachAsync(Guid agentId, Guid roleId, CancellationToken ct = default);
    Task<bool> DetachAsync(Guid agentId, Guid roleId, CancellationToken ct = default);
}

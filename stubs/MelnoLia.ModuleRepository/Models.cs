// Replacement of the module-repository client library's models (the real library and its
// service are not available here): the DTOs, requests and enums the module uses, nothing more.
namespace MelnoLia.ModuleRepository.Models;

public enum ModulePackageKind { MelnoLiaModule, AgentPlugin, DesktopApplication }

public enum AgentPluginInstanceState { Active, Stale, Removed }

public sealed record KnownModuleDto(string ModuleId, string LatestVersion);

public sealed record TenantTargetPolicyDto(
    Guid Id, Guid? TenantId, string ModuleId, string RequiredVersion, string Channel, DateTime UpdatedAt)
{
    public bool IsPlatformDefault => TenantId is null;
}

public sealed record CreateTenantTargetPolicyRequest(Guid? TenantId, string ModuleId, string RequiredVersion, string Channel);

public sealed record UpdateTenantTargetPolicyRequest(string RequiredVersion);

public sealed record RoleDto(Guid Id, Guid? TenantId, string Name, string? Description)
{
    public bool IsPlatformDefault => TenantId is null;
}

public sealed record CreateRoleRequest(Guid? TenantId, string Name, string? Description);

public sealed record UpdateRoleRequest(string Name, string? Description);

public sealed record RoleTargetPolicyDto(
    Guid Id, Guid RoleId, string ModuleId, string RequiredVersion, string Channel, DateTime? UpdatedAt);

public sealed record CreateRoleTargetPolicyRequest(Guid RoleId, string ModuleId, string RequiredVersion, string Channel);

public sealed record UpdateRoleTargetPolicyRequest(string RequiredVersion);

public sealed record AgentPluginInstanceDto(
    Guid AgentId,
    string AgentName,
    string PluginName,
    string Version,
    AgentPluginInstanceState State,
    DateTime LastAdvertisedAt,
    string Hash,
    string? AgentHostname = null,
    Guid? TenantId = null);

public sealed class RepositoryConfiguration
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? ApiKey { get; set; }
    public int Priority { get; set; }
    public bool Enabled { get; set; }
}

public sealed class InstalledModule
{
    public string ModuleId { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstallPath { get; init; } = "";
    public DateTime InstalledDate { get; init; }
}

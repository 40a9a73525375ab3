using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser;

/// <summary>Payload for the plugin-enable endpoint.</summary>
public sealed record EnableAgentPluginRequest(
	string ModuleId,
	string Version,
	string Channel,
	Guid? TenantId);

/// <summary>Payload for the agent role-assignment endpoint.</summary>
public sealed record EnableForAgentRequest(
	string   ModuleId,
	string   Version,
	string   Channel,
	Guid? RoleId);

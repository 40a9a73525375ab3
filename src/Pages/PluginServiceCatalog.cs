namespace MelnoLia.Modules.ModuleBrowser.Pages;

/// <summary>
/// Plugin ↔ underlying-service catalog. Hardcodes the known
/// service-backed plugins.
/// </summary>
internal static class PluginServiceCatalog
{
	/// <summary>
	/// Keys match case-insensitively, so lookups and suggestions ignore casing of module ids.
	/// </summary>
	private static readonly Dictionary<string, ServiceRecipe> _catalog = new(StringComparer.OrdinalIgnoreCase)
	{
		["MelnoLia.Agent.Plugins.Docker"]    = new("docker.io",   "docker"),
		["MelnoLia.Agent.Plugins.WebServer"] = new("nginx",       "nginx"),
		["MelnoLia.Agent.Plugins.Acme"]      = new("certbot",     null),
		["MelnoLia.Agent.Plugins.Network"]   = new("nmap",        null),
		["MelnoLia.Agent.Plugins.Dns"]       = new("bind9",       "named"),
		["MelnoLia.Agent.Plugins.Mail"]      = new("postfix",     "postfix"),
	};

	/// <summary>The install + display recipe for a plugin, or null if the plugin doesn't map to a install-able service.</summary>
	public static ServiceRecipe? ForPlugin(string moduleId) =>
		_catalog.TryGetValue(moduleId, out var v) ? v : null;

	/// <summary>Plugin module-ids that should appear in the enable dropdown when the agent's reported packages include <paramref name="detectedPackages"/>.</summary>
	public static IEnumerable<string> SuggestedPlugins(IEnumerable<string> detectedPackages)
	{
		// Duplicates collapse and package names match case-insensitively; an empty input yields no
		// suggestions.
		var detected = new HashSet<string>(detectedPackages, StringComparer.OrdinalIgnoreCase);
		// Matches only on the apt package name; the systemd unit plays no part, so certbot and
		// nmap plugins still qualify.
		return _catalog.Where(kv => detected.Contains(kv.Value.AptPackage))
		               .Select(kv => kv.Key);
	}

	public static IEnumerable<string> AllPluginIds => _catalog.Keys;
}

/// <summary>
/// SystemdUnit is null for tools installed without a long-running service.
/// </summary>
internal sealed record ServiceRecipe(string AptPackage, string? SystemdUnit);

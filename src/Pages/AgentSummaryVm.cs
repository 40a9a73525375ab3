namespace MelnoLia.Modules.ModuleBrowser.Pages;

/// <summary>Per-row data shown in the agents/assign picker.</summary>
internal sealed record AgentSummaryVm(
	Guid                AgentId,
	string              Hostname,
	List<string>        Plugins,
	DateTime            LastSeen)
{
	/// <summary>
	/// Reads the list live, so it throws if Plugins is null and tracks later mutations.
	/// </summary>
	public int PluginCount => Plugins.Count;
}

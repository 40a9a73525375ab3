/*
 * Turns a package kind into the four strings the chip shows: a class token, an icon name, a short
 * label and a tooltip. Each is a switch over the same Kind parameter, and kinds not listed fall to
 * a default arm, not an exception.
 */
using Microsoft.AspNetCore.Components;
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser.Shared;

/// <summary>
/// Reusable kind chip. Renders an icon + short label so the eye picks up "module /
/// agent plugin / desktop app" without parsing prose.
/// </summary>
public partial class KindChip : ComponentBase
{
	/// <summary>
	/// EditorRequired only makes the Razor compiler warn when a parent leaves Kind out; nothing
	/// here checks it at runtime.
	/// </summary>
	[Parameter, EditorRequired] public ModulePackageKind Kind { get; set; }

	/// <summary>
	/// Any kind not listed gives "other", so new enum values still render.
	/// </summary>
	private string KindClass => Kind switch
	{
		ModulePackageKind.MelnoLiaModule => "melnoliamodule",
		ModulePackageKind.AgentPlugin       => "agentplugin",
		ModulePackageKind.DesktopApplication => "desktopapp",
		_                                  => "other",
	};

	/// <summary>
	/// Unlisted kinds get the generic "extension" icon.
	/// </summary>
	private string KindIconName => Kind switch
	{
		ModulePackageKind.MelnoLiaModule => "widgets",
		ModulePackageKind.AgentPlugin       => "precision_manufacturing",
		ModulePackageKind.DesktopApplication => "desktop_windows",
		_                                   => "extension",
	};

	private string KindLabel => Kind switch
	{
		ModulePackageKind.MelnoLiaModule => "Module",
		ModulePackageKind.AgentPlugin       => "Plugin",
		ModulePackageKind.DesktopApplication => "App",
		_                                  => "Other",
	};

	private string KindTooltip => Kind switch
	{
		ModulePackageKind.MelnoLiaModule => "MelnoLia Blazor module",
		ModulePackageKind.AgentPlugin       => "melnolia agent plugin (runs on production hosts)",
		ModulePackageKind.DesktopApplication => "Desktop application bundle",
		_                                   => "Other / forward-compatibility kind",
	};
}

using MelnoLia.AMS.Interfaces;

namespace MelnoLia.Modules.ModuleBrowser;

/// <summary>The module as the host sees it: its name and version.</summary>
public class ModuleBrowserModule : IAppModule
{
    public string Name => "Module Browser";

    public Version Version => typeof(ModuleBrowserModule).Assembly.GetName().Version ?? new Version(1, 0, 0);
}

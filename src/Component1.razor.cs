using Microsoft.AspNetCore.Components;

namespace MelnoLia.Modules.ModuleBrowser;

public partial class Component1 : ComponentBase
{
}

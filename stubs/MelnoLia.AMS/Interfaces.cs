// Stand-in for the host's module interfaces (the host program is not in this repository).
using Microsoft.AspNetCore.Routing;

namespace MelnoLia.AMS.Interfaces;

public interface IAppModule
{
    string Name { get; }
    Version Version { get; }
}

public interface IServerModule
{
    void MapEndpoints(IEndpointRouteBuilder app);
}

// Stand-in for the host's agent hub and its detected-host-service record.
using Microsoft.AspNetCore.SignalR;

namespace MelnoLia.AMS.Hubs
{
    public sealed class AgentHub : Hub
    {
        public static string HostServicesCacheKey(Guid agentId) => $"agent:{agentId}:host-services";
    }
}

namespace MelnoLia.AMS.Models
{
    public sealed record DetectedHostService(string Name, string? Version = null, string? Status = null);
}

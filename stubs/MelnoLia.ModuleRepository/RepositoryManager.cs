// Replacement of the module-repository client library's RepositoryManager: repositories come from
// configuration (section "Repositories"); no remote repository is contacted.
using System.Security.Cryptography;
using MelnoLia.ModuleRepository.Models;
using Microsoft.Extensions.Configuration;

namespace MelnoLia.ModuleRepository.Services;

public sealed class RepositoryManager
{
    private readonly List<ModuleRepositoryClient> _clients;

    public RepositoryManager(IConfiguration configuration)
    {
        _clients = (configuration.GetSection("Repositories").Get<List<RepositoryConfiguration>>() ?? new())
            .Select(c => new ModuleRepositoryClient(c))
            .ToList();
    }

    /// <summary>The enabled repository with the lowest Priority, or null when none is enabled.</summary>
    public ModuleRepositoryClient? GetPrimaryClient() =>
        _clients.Where(c => c.Configuration.Enabled).MinBy(c => c.Configuration.Priority);
}

public sealed class ModuleRepositoryClient
{
    private readonly Lazy<byte[]> _publicKey = new(() =>
    {
        using var rsa = RSA.Create(2048);
        return rsa.ExportSubjectPublicKeyInfo();
    });

    public ModuleRepositoryClient(RepositoryConfiguration configuration) => Configuration = configuration;

    public RepositoryConfiguration Configuration { get; }

    /// <summary>The public half (SubjectPublicKeyInfo, DER) of the key pair this repository signs with.</summary>
    public Task<byte[]?> GetPublicKeyAsync() => Task.FromResult<byte[]?>(_publicKey.Value);
}

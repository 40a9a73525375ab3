// Stand-in for the host's module installer and loader: an in-memory ledger, no files are written
// and no assembly is loaded.
using MelnoLia.ModuleRepository.Models;
using MelnoLia.ModuleRepository.Services;

namespace MelnoLia.AMS.Services;

public sealed record InstallResult(bool IsSuccess, string? ErrorMessage, bool WasAlreadyInstalled, string? InstallPath);

public sealed class ModuleInstaller(RepositoryManager repositories, ITenantTargetPolicyClient catalog)
{
    private readonly List<InstalledModule> _ledger = new();

    public async Task<InstallResult> InstallModuleAsync(string moduleId, string version)
    {
        if (repositories.GetPrimaryClient() is null)
            return new InstallResult(false, "No module repository configured", false, null);
        var known = await catalog.ListKnownModulesAsync();
        if (!known.Any(m => string.Equals(m.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase)))
            return new InstallResult(false, $"Module '{moduleId}' was not found in the repository", false, null);

        lock (_ledger)
        {
            var existing = _ledger.FirstOrDefault(m => Matches(m, moduleId, version));
            if (existing is not null) return new InstallResult(true, null, true, existing.InstallPath);
            var installed = new InstalledModule
            {
                ModuleId = moduleId,
                Version = version,
                InstallPath = Path.Combine("modules", moduleId, version),
                InstalledDate = DateTime.UtcNow,
            };
            _ledger.Add(installed);
            return new InstallResult(true, null, false, installed.InstallPath);
        }
    }

    public Task<bool> UninstallModuleAsync(string moduleId, string version)
    {
        lock (_ledger) return Task.FromResult(_ledger.RemoveAll(m => Matches(m, moduleId, version)) > 0);
    }

    public IReadOnlyList<InstalledModule> GetInstalledModules()
    {
        lock (_ledger) return _ledger.ToList();
    }

    private static bool Matches(InstalledModule m, string moduleId, string version) =>
        string.Equals(m.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase) && m.Version == version;
}

public sealed class ModuleLoader(ModuleInstaller installer)
{
    private readonly HashSet<InstalledModule> _seen = new();

    /// <summary>Counts the ledger entries that no earlier scan saw.</summary>
    public Task<int> ScanForNewModulesAsync()
    {
        lock (_seen) return Task.FromResult(installer.GetInstalledModules().Count(_seen.Add));
    }
}

using TelleLor.Application.Abstractions;
using TelleLor.Domain.Launching;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// Step for the optimization libraries that every Java version loads.
/// </summary>
internal sealed class OptimizationDependenciesPreparer
{
    public OptimizationDependenciesPreparer(HttpClient httpClient)
    {
    }

    // No optimization library is named anywhere in the project, so the version goes on unchanged.
    public Task<PreparedMinecraftVersion> PrepareAsync(
        PreparedMinecraftVersion version,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken) => Task.FromResult(version);
}

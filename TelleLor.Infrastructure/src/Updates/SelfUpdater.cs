using System.Diagnostics;
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Updates;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Updates;

/// <summary>
/// Actualización automática del launcher: PrepareAsync looks for an update and StartApply hands a
/// prepared one to the update helper, which is this same program started with --apply-update.
/// </summary>
public sealed class SelfUpdater(AppPaths paths, ILauncherLog log)
{
    // The project names no update feed, so there is nothing to fetch and no update is prepared.
    public Task<PreparedLauncherUpdate?> PrepareAsync(IProgress<ClientUpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        progress?.Report(new ClientUpdateProgress(ClientUpdateStage.Checking, "Buscando actualizaciones de TelleLor…"));
        return Task.FromResult<PreparedLauncherUpdate?>(null);
    }

    /// <summary>
    /// Starts the helper, which waits for this process to exit before it replaces any file.
    /// </summary>
    public void StartApply(PreparedLauncherUpdate update)
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("No se pudo localizar el ejecutable de TelleLor.");
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in new[]
                 {
                     "--apply-update",
                     "--source", update.SourceDirectory,
                     "--target", AppContext.BaseDirectory,
                     "--restart-entry", Path.GetFileName(executable),
                     "--wait-pid", Environment.ProcessId.ToString(),
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }
        // The helper reads the same data folder, where it leaves its report.
        startInfo.Environment["TELLELOR_DATA_DIR"] = paths.Root;
        using var helper = Process.Start(startInfo);
        log.Info($"Actualización {update.Version} en manos del ayudante (PID {helper?.Id}).");
    }
}

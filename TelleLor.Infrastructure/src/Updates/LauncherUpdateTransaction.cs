using System.Diagnostics;

namespace TelleLor.Infrastructure.Updates;

/// <summary>
/// Applies a prepared launcher update in place: wait for the old launcher to exit, back up the
/// target, copy the new files, restart, and wait for the new launcher to confirm that it started.
/// Any failure after the backup puts the old files back. Every step is appended to the journal.
/// </summary>
public static class LauncherUpdateTransaction
{
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(60);

    public static async Task ApplyAsync(
        string source,
        string target,
        int waitPid,
        string restartEntry,
        bool restartAfterApply,
        string readyPath,
        string journalPath,
        IProgress<string>? observer,
        TimeSpan? readyTimeout = null)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        var backup = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(journalPath))!, "backup");
        Journal(journalPath, $"inicio {source} -> {target}");

        observer?.Report("Esperando a que TelleLor se cierre…");
        await WaitForExitAsync(waitPid);
        Journal(journalPath, $"proceso {waitPid} cerrado");

        observer?.Report("Guardando una copia de la versión actual…");
        if (Directory.Exists(backup))
        {
            Directory.Delete(backup, recursive: true);
        }
        CopyTree(target, backup, journalPath: null);
        Journal(journalPath, "copia de seguridad en " + backup);

        Process? restarted = null;
        try
        {
            observer?.Report("Instalando los archivos nuevos…");
            CopyTree(source, target, journalPath);
            if (restartAfterApply)
            {
                observer?.Report("Reiniciando TelleLor…");
                File.Delete(readyPath);
                restarted = Start(target, restartEntry, "SPARS_UPDATE_RESTART_READY", readyPath);
                Journal(journalPath, $"reinicio {restartEntry} (PID {restarted.Id})");
                await WaitForReadyAsync(restarted, readyPath, readyTimeout ?? TimeSpan.FromSeconds(90));
                Journal(journalPath, "el launcher nuevo confirmó su inicio");
            }
        }
        catch (Exception exception)
        {
            Journal(journalPath, "fallo: " + exception.Message);
            observer?.Report("Restaurando la versión anterior…");
            if (restarted is { HasExited: false })
            {
                restarted.Kill(entireProcessTree: true);
                await restarted.WaitForExitAsync();
            }
            // Files the update added go away; every file of the backup comes back as it was.
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).ToArray())
            {
                if (!File.Exists(Path.Combine(backup, Path.GetRelativePath(target, file))))
                {
                    File.Delete(file);
                }
            }
            CopyTree(backup, target, journalPath: null);
            Journal(journalPath, "versión anterior restaurada");
            throw;
        }
        finally
        {
            restarted?.Dispose();
        }

        Directory.Delete(backup, recursive: true);
        Journal(journalPath, "actualización completada");
        observer?.Report("Actualización completada.");
    }

    /// <summary>
    /// Starts the launcher in the target folder after a failed update, skipping the automatic
    /// update once so it does not retry the same update at once.
    /// </summary>
    public static bool TryRestartForRecovery(string target, string restartEntry, string journalPath)
    {
        try
        {
            using var process = Start(Path.GetFullPath(target), restartEntry, "SPARS_SKIP_AUTO_UPDATE_ONCE", "1");
            Journal(journalPath, $"reinicio de recuperación (PID {process.Id})");
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static Process Start(string target, string restartEntry, string variable, string value)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(target, restartEntry))
        {
            WorkingDirectory = target,
            UseShellExecute = false,
        };
        startInfo.Environment[variable] = value;
        return Process.Start(startInfo)!;
    }

    private static async Task WaitForExitAsync(int processId)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // The launcher had already exited.
            return;
        }
        using (process)
        {
            using var timeout = new CancellationTokenSource(ExitWait);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"TelleLor (PID {processId}) no se cerró para aplicar la actualización.");
            }
        }
    }

    private static async Task WaitForReadyAsync(Process restarted, string readyPath, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!File.Exists(readyPath))
        {
            if (restarted.HasExited)
            {
                throw new InvalidOperationException($"El launcher actualizado se cerró con código {restarted.ExitCode} antes de iniciar.");
            }
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("El launcher actualizado no confirmó su inicio.");
            }
            await Task.Delay(200);
        }
    }

    private static void CopyTree(string from, string to, string? journalPath)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);
            var destination = Path.Combine(to, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A copy moved over the old file replaces it whole, even while the old one is running
            // (the helper itself runs from the target).
            var temporary = destination + $".{Guid.NewGuid():N}.part";
            File.Copy(file, temporary);
            File.Move(temporary, destination, overwrite: true);
            if (journalPath is not null)
            {
                Journal(journalPath, "copiado " + relative);
            }
        }
    }

    private static void Journal(string journalPath, string step) =>
        File.AppendAllText(journalPath, $"{DateTimeOffset.Now:O} {step}{Environment.NewLine}");
}

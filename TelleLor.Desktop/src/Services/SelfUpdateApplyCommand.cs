/*
 * Applies a prepared launcher update in a helper process. It reads --source, --target,
 * --restart-entry and --wait-pid, keeps its journal and restart marker in the parent folder of the
 * source, and runs LauncherUpdateTransaction.ApplyAsync with a restart afterwards. Both success
 * and failure are reported through LauncherUpdateDiagnostics. On failure it also saves the
 * exception beside the source and tries to restart the launcher from the target. It returns 0 on
 * success and 1 on any failure.
 */
using TelleLor.Infrastructure.Diagnostics;
using TelleLor.Infrastructure.Updates;

namespace TelleLor.Desktop.Services;

internal static class SelfUpdateApplyCommand
{
    public static async Task<int> RunAsync(string[] args, IProgress<string>? progress = null)
    {
        try
        {
            string source = RequiredOption(args, "--source");
            string target = RequiredOption(args, "--target");
            string restartEntry = RequiredOption(args, "--restart-entry");
            // The parent of the source folder holds the transaction files, so for a source of
            // "…\tmp\payload" the journal is "…\tmp\apply.log".
            string transactionRoot = Directory.GetParent(Path.GetFullPath(source))?.FullName
                ?? throw new InvalidDataException("La actualización no tiene una carpeta temporal válida.");
            string journalPath = Path.Combine(transactionRoot, "apply.log");
            string readyPath = Path.Combine(transactionRoot, "restart.ready");
            // The process id to wait for must be an integer; a missing or non-numeric value throws
            // into the recovery path.
            if (!int.TryParse(RequiredOption(args, "--wait-pid"), out int waitPid))
            {
                throw new ArgumentException("El PID de actualización no es válido.");
            }

            await LauncherUpdateTransaction.ApplyAsync(
                source,
                target,
                waitPid,
                restartEntry,
                restartAfterApply: true,
                readyPath,
                journalPath,
                observer: progress).ConfigureAwait(false);
            await LauncherUpdateDiagnostics.ReportFromHelperAsync(
                source,
                typeof(SelfUpdateApplyCommand).Assembly.GetName().Version?.ToString(3) ?? "unknown",
                "launcher_update_success",
                0,
                ["Actualización aplicada; la nueva ventana confirmó su inicio."]).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            // Recovery reads options leniently, because a missing option may be the very failure
            // being handled.
            try
            {
                string? source = ReadOption(args, "--source");
                string? target = ReadOption(args, "--target");
                string restartEntry = ReadOption(args, "--restart-entry") ?? "TelleLor.Desktop.exe";
                if (source is not null)
                {
                    // When the source has no parent, the source path itself is used as the folder
                    // for the error files.
                    string transactionRoot = Directory.GetParent(Path.GetFullPath(source))?.FullName ?? source;
                    await File.WriteAllTextAsync(Path.Combine(transactionRoot, "apply-error.txt"), exception.ToString())
                        .ConfigureAwait(false);
                    var lines = new List<string> { exception.ToString() };
                    string journalPath = Path.Combine(transactionRoot, "apply.log");
                    // Only journals up to 1 MiB are read, and only their last 100 lines are added
                    // after the exception text.
                    if (File.Exists(journalPath) && new FileInfo(journalPath).Length <= 1024 * 1024)
                    {
                        lines.AddRange((await File.ReadAllLinesAsync(journalPath).ConfigureAwait(false)).TakeLast(100));
                    }

                    await LauncherUpdateDiagnostics.ReportFromHelperAsync(
                        source,
                        typeof(SelfUpdateApplyCommand).Assembly.GetName().Version?.ToString(3) ?? "unknown",
                        "launcher_update_failure",
                        1,
                        lines).ConfigureAwait(false);
                    if (target is not null)
                    {
                        // A recovery restart needs the target folder; without it, only the report
                        // is made.
                        LauncherUpdateTransaction.TryRestartForRecovery(target, restartEntry, journalPath);
                    }
                }
            }
            catch (Exception recoveryException) when (recoveryException is IOException or UnauthorizedAccessException)
            {
                // Preserving and restarting the launcher takes precedence over a secondary reporting error.
            }

            // Exceptions other than IOException or UnauthorizedAccessException raised during
            // recovery are not caught here and escape instead of returning 1.
            return 1;
        }
    }

    private static string RequiredOption(IReadOnlyList<string> args, string name)
    {
        return ReadOption(args, name) ?? throw new ArgumentException("Falta " + name + ".");
    }

    private static string? ReadOption(IReadOnlyList<string> args, string name)
    {
        // Returns the token after the first occurrence of name; a name given as the final argument
        // is ignored, and the value is not checked for being another flag.
        for (int index = 0; index < args.Count - 1; index++)
        {
            if (args[index] == name)
            {
                return args[index + 1];
            }
        }

        return null;
    }
}

using System.Text.Json;
using TelleLor.Cosmetics.Protocol.V1;
using TelleLor.Infrastructure.Diagnostics;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Updates;

/// <summary>
/// Informes de actualización: sent at once when the backend answers, otherwise kept as
/// *.report.json under the launcher updates folder and sent at the next start.
/// </summary>
public sealed class UpdateDiagnostics(DiagnosticsReporter reporter, AppPaths paths)
{
    internal const string PendingPattern = "*.report.json";

    public async Task ReportEventAsync(string eventName, int exitCode, IReadOnlyList<string> lines, CancellationToken cancellationToken = default)
    {
        if (!reporter.CanSend)
        {
            return;
        }

        var report = new DiagnosticReportDto(eventName, exitCode, DiagnosticsReporter.LauncherVersion, lines);
        if (!await reporter.SendAsync(report, string.Empty, cancellationToken))
        {
            await WritePendingAsync(paths.LauncherUpdatesDirectory, report, cancellationToken);
        }
    }

    /// <summary>
    /// Sends the reports that earlier runs and the update helper left; each one is deleted once
    /// the backend took it.
    /// </summary>
    public async Task ReportPendingFailuresAsync(CancellationToken cancellationToken = default)
    {
        if (!reporter.CanSend || !Directory.Exists(paths.LauncherUpdatesDirectory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(paths.LauncherUpdatesDirectory, PendingPattern, SearchOption.AllDirectories).ToArray())
        {
            var report = JsonSerializer.Deserialize<DiagnosticReportDto>(await File.ReadAllTextAsync(file, cancellationToken), JsonOptions);
            if (report is not null && await reporter.SendAsync(report, string.Empty, cancellationToken))
            {
                File.Delete(file);
            }
        }
    }

    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task WritePendingAsync(string directory, DiagnosticReportDto report, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, $"{report.Event}-{Guid.NewGuid():N}.report.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(report, JsonOptions), cancellationToken);
    }
}

/// <summary>
/// Used by the update helper, which runs without the launcher's services: its report waits in the
/// transaction folder until the next start sends it.
/// </summary>
public static class LauncherUpdateDiagnostics
{
    public static Task ReportFromHelperAsync(string source, string version, string eventName, int exitCode, IReadOnlyList<string> lines)
    {
        var transactionRoot = Directory.GetParent(Path.GetFullPath(source))?.FullName ?? source;
        return UpdateDiagnostics.WritePendingAsync(transactionRoot, new DiagnosticReportDto(eventName, exitCode, version, lines));
    }
}

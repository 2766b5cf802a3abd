using TelleLor.Application.Abstractions;
using TelleLor.Cosmetics.Protocol.V1;
using TelleLor.Infrastructure.Cosmetics;

namespace TelleLor.Infrastructure.Diagnostics;

/// <summary>
/// Envía diagnósticos al backend Spars. Every line goes through LogSanitizer first, so names,
/// home folders and addresses never leave the machine.
/// </summary>
public sealed class DiagnosticsReporter(SparsBackendClient? backend, ILauncherLog log)
{
    public static string LauncherVersion => typeof(DiagnosticsReporter).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Follows the player's setting; nothing is sent while it is off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// False when diagnostics are off or SPARS_BACKEND_URL names no backend.
    /// </summary>
    public bool CanSend => Enabled && backend is not null;

    /// <summary>
    /// Returns whether the backend took the report; a report it could not take is logged, not thrown.
    /// </summary>
    public async Task<bool> SendAsync(DiagnosticReportDto report, string currentUsername, CancellationToken cancellationToken = default)
    {
        if (!CanSend)
        {
            return false;
        }

        var sanitized = report with { Lines = report.Lines.Select(line => LogSanitizer.Sanitize(line, currentUsername)).ToArray() };
        try
        {
            await backend!.SendDiagnosticsAsync(sanitized, cancellationToken);
            return true;
        }
        catch (Exception exception) when (SparsBackendClient.IsBackendFailure(exception, cancellationToken))
        {
            log.Error("No se pudo enviar el diagnóstico " + report.Event + ".", exception);
            return false;
        }
    }
}

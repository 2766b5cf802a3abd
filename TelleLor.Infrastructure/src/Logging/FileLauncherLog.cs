using TelleLor.Application.Abstractions;

namespace TelleLor.Infrastructure.Logging;

/// <summary>
/// Registro en disco: one file per day under the logs folder, so a failure report can name the
/// file of the day it happened.
/// </summary>
public sealed class FileLauncherLog(string logsDirectory) : ILauncherLog
{
    private readonly object _gate = new();

    public string CurrentLogPath => Path.Combine(logsDirectory, $"launcher-{DateTime.Now:yyyy-MM-dd}.log");

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        // Launches, downloads and the window write from several threads; one lock keeps lines whole.
        lock (_gate)
        {
            Directory.CreateDirectory(logsDirectory);
            File.AppendAllText(CurrentLogPath, $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }
}

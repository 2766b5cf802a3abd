namespace TelleLor.Application.Abstractions;

/// <summary>
/// Registro del launcher; CurrentLogPath is shown to the player when something fails.
/// </summary>
public interface ILauncherLog
{
    string CurrentLogPath { get; }

    void Info(string message);

    void Error(string message, Exception exception);
}

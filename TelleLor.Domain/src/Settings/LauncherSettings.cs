namespace TelleLor.Domain.Settings;

/// <summary>
/// Ajustes del launcher; each default is what a first start without a settings file uses.
/// </summary>
public sealed record LauncherSettings
{
    public string? JavaPath { get; init; }

    public int PreferredJavaMajor { get; init; } = 8;

    public bool AutomaticMemory { get; init; } = true;

    public int MaximumMemoryMb { get; init; } = 2048;

    public bool SendDiagnostics { get; init; } = true;

    public bool AutoUpdate { get; init; } = true;
}

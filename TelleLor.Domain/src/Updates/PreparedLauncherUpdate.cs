namespace TelleLor.Domain.Updates;

/// <summary>
/// Actualización descargada y verificada, lista para que el ayudante la aplique desde
/// SourceDirectory.
/// </summary>
public sealed record PreparedLauncherUpdate(string Version, string SourceDirectory);

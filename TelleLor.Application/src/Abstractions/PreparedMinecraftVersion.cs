namespace TelleLor.Application.Abstractions;

/// <summary>
/// Archivos y datos de una versión lista para lanzar. BootstrapArguments follow the main class
/// before the game arguments.
/// </summary>
public sealed record PreparedMinecraftVersion(
    string VersionId,
    string MainClass,
    string MinecraftArguments,
    string ClientJarPath,
    string LibrariesDirectory,
    IReadOnlyList<string> ClasspathEntries,
    string AssetsDirectory,
    string AssetIndexId,
    string NativesDirectory,
    string GameDirectory,
    string? LoggingArgument,
    string? LoggingConfigurationPath,
    IReadOnlyList<string>? BootstrapArguments,
    bool IncludeSparsRuntimeArguments);

public enum MinecraftClientVariant
{
    Native,
    Forge,
    OptiFine
}

public interface IMinecraftInstaller
{
    Task<PreparedMinecraftVersion> PrepareAsync(
        string version,
        MinecraftClientVariant clientVariant,
        string? optiFineJarPath,
        IProgress<Domain.Launching.LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Ajusta una versión preparada al Java elegido y devuelve la versión que se lanzará.
/// </summary>
public interface IMinecraftCompatibilityPreparer
{
    Task<PreparedMinecraftVersion> PrepareAsync(
        JavaRuntime java,
        PreparedMinecraftVersion version,
        IProgress<Domain.Launching.LaunchProgress>? progress,
        CancellationToken cancellationToken);
}

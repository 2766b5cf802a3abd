namespace TelleLor.Application.Abstractions;

/// <summary>
/// Instalación de Java encontrada o preparada por el launcher.
/// </summary>
public sealed record JavaRuntime(string ExecutablePath, int MajorVersion, string Description, int ArchitectureBits)
{
    public bool Is64Bit => ArchitectureBits == 64;

    /// <summary>
    /// Java 8 runs 1.8.9 as shipped; Java 21 runs it through the compatibility bridge.
    /// </summary>
    public bool IsCompatibleWithMinecraft189 => MajorVersion is 8 or 21;
}

public interface IJavaLocator
{
    Task<IReadOnlyList<JavaRuntime>> FindAsync(string? configuredPath, CancellationToken cancellationToken = default);
}

public interface IJavaRuntimeInstaller
{
    Task<JavaRuntime> PrepareAsync(
        IProgress<Domain.Launching.LaunchProgress>? progress,
        CancellationToken cancellationToken,
        int majorVersion = 8);
}

public interface IMinecraftMemoryAdvisor
{
    MinecraftMemoryRecommendation Recommend(JavaRuntime java);
}

public sealed record MinecraftMemoryRecommendation(int MaximumMemoryMb);

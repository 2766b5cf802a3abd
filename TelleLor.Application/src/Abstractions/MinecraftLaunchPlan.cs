using TelleLor.Domain.Sessions;

namespace TelleLor.Application.Abstractions;

/// <summary>
/// Proceso Java a iniciar. DisplayCommand is for logs and has the access token masked.
/// </summary>
public sealed record MinecraftLaunchPlan(
    string JavaExecutable,
    string WorkingDirectory,
    IReadOnlyList<string> Arguments,
    string DisplayCommand);

public interface IMinecraftLaunchPlanFactory
{
    MinecraftLaunchPlan Create(
        JavaRuntime java,
        PreparedMinecraftVersion version,
        GameSession session,
        int maximumMemoryMb,
        bool developmentBenchmark = false,
        MinecraftDevelopmentBenchmarkOptions? benchmarkOptions = null);
}

/// <summary>
/// Opciones del benchmark interno; the defaults are those of a benchmark run with no options.
/// </summary>
public sealed record MinecraftDevelopmentBenchmarkOptions(
    bool PerformanceTelemetry = false,
    int WarmupSeconds = 15,
    string ComponentProfile = "full",
    string? HudModules = null,
    bool DetailedHudTelemetry = false,
    string? Variant = null);

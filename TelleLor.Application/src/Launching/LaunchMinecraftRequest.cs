/*
 * An immutable positional record carrying the inputs for one Minecraft launch for an account, with
 * defaults for memory, benchmarking, client variant and Java major version.
 */
using TelleLor.Domain;
using TelleLor.Application.Abstractions;

namespace TelleLor.Application.Launching;

public sealed record LaunchMinecraftRequest(
    Guid AccountId,
    string ConfiguredJavaPath,
    int? MaximumMemoryMb = null,
    bool DevelopmentBenchmark = false,
    MinecraftDevelopmentBenchmarkOptions? BenchmarkOptions = null,
    MinecraftClientVariant ClientVariant = MinecraftClientVariant.Native,
    string? OptiFineJarPath = null,
    int JavaMajorVersion = 8);

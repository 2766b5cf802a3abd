/*
 * Builds the process plan for the 1.8.9 client. JVM options come first, then the classpath and
 * main class, then the version's game arguments with placeholders filled from the session. The
 * result holds the executable, working directory, argument list and a printable command line. Java
 * 21 runtimes also get loader, module-opening and GC options, plus a tweak class when the
 * launchwrapper main class is used. Benchmark options are accepted only with developmentBenchmark;
 * outside benchmarks, server lists and resource packs point at the vanilla game folder unless
 * overridden.
 */
using System.Text.RegularExpressions;
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Sessions;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>Constructs the vanilla 1.8.9 client process without invoking a shell.</summary>
public sealed class Minecraft189LaunchPlanFactory(
    string? cosmeticsStateFile = null,
    string launcherBrand = "tellelor",
    string launcherVersion = "0.12.0",
    string? resourcePacksDirectory = null,
    string? serverListDirectory = null) : IMinecraftLaunchPlanFactory
{
    /// <summary>
    /// Throws before building anything if memory is outside 512–32768 MB, or if benchmark options
    /// are invalid or supplied without developmentBenchmark. Everything placed before -cp is a JVM
    /// option, and everything after the main class is passed to the game.
    /// </summary>
    public MinecraftLaunchPlan Create(
        JavaRuntime java,
        PreparedMinecraftVersion version,
        GameSession session,
        int maximumMemoryMb,
        bool developmentBenchmark = false,
        MinecraftDevelopmentBenchmarkOptions? benchmarkOptions = null)
    {
        if (maximumMemoryMb is < 512 or > 32768)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumMemoryMb),
                "La memoria debe estar entre 512 y 32768 MB.");
        }

        // Entries are joined with the host path separator, ';' on Windows and ':' elsewhere, so
        // the order of ClasspathEntries is the order the JVM searches.
        var classpath = string.Join(
            System.IO.Path.PathSeparator,
            version.ClasspathEntries);

        // A 512 MiB initial heap avoids repeated heap expansion during startup;
        // the user's -Xmx still sets the ceiling.
        var arguments = new List<string>
        {
            "-Xms512M",
            $"-Xmx{maximumMemoryMb}M",
            "-Djava.library.path=" + version.NativesDirectory,
            "-Dminecraft.launcher.brand=" + launcherBrand,
            "-Dminecraft.launcher.version=" + launcherVersion,
        };

        // Only major version exactly 21 gets these options; every other version, including later
        // ones, gets none of them.
        if (java.MajorVersion == 21)
        {
            // Legacy Forge's Launch classloader relies on behaviour removed in Java 21,
            // so a compatibility system class loader is installed.
            arguments.Add("-Djava.system.class.loader=pro.spars.compat.LegacySystemLoader");
            // The compat loader cache path resolves to <game directory>/tellelor/java21-compat.
            arguments.Add("-Dspars.compat.cache=" + System.IO.Path.Combine(
                version.GameDirectory,
                "tellelor",
                "java21-compat"));
            // Legacy Forge mutates defineClass accessibility, which needs the lenient
            // security manager policy.
            arguments.Add("-Djava.security.manager=allow");
            arguments.Add("-Dfile.encoding=UTF-8");
            string[] legacyReflectionPackages =
            [
                "java.lang",
                "java.lang.reflect",
                "java.net",
                "java.nio",
                "java.io",
                "java.util",
                "sun.nio.ch",
                "jdk.internal.reflect",
            ];
            // Each package becomes its own flag, for example
            // --add-opens=java.base/java.lang=ALL-UNNAMED, giving eight flags in total.
            foreach (var legacyPackage in legacyReflectionPackages)
            {
                arguments.Add($"--add-opens=java.base/{legacyPackage}=ALL-UNNAMED");
            }

            // Forge's legacy ReflectionFactory adapter uses this package, so it must be
            // exported to the unnamed classpath module at startup.
            arguments.Add("--add-exports=java.base/jdk.internal.reflect=ALL-UNNAMED");

            // G1 with explicit GC requests handled concurrently.
            arguments.Add("-XX:+UseG1GC");
            arguments.Add("-XX:+ExplicitGCInvokesConcurrent");
        }

        if (developmentBenchmark)
        {
            // When no options are passed, defaults are created, and they are still validated.
            benchmarkOptions ??= new MinecraftDevelopmentBenchmarkOptions();
            ValidateBenchmarkOptions(benchmarkOptions);
            var profile = benchmarkOptions.ComponentProfile;
            // A blank Variant is derived from the options. For example, profile core-hud with
            // telemetry gives spars-native-core-hud-profiling. The same value feeds both the
            // benchmark and performance variant properties.
            var variant = string.IsNullOrWhiteSpace(benchmarkOptions.Variant)
                ? "spars-native-" + profile + "-" + (benchmarkOptions.PerformanceTelemetry ? "profiling" : "no-telemetry")
                : benchmarkOptions.Variant;
            arguments.Add("-Dspars.development.benchmark=true");
            arguments.Add($"-Dspars.benchmark.warmupSeconds={benchmarkOptions.WarmupSeconds}");
            arguments.Add("-Dspars.benchmark.profile=" + profile);
            arguments.Add("-Dspars.benchmark.variant=" + variant);
            if (!string.IsNullOrWhiteSpace(benchmarkOptions.HudModules))
            {
                arguments.Add("-Dspars.benchmark.hudModules=" + benchmarkOptions.HudModules);
            }
            if (benchmarkOptions.PerformanceTelemetry)
            {
                // Only the path is built here, as <game
                // directory>/tellelor/spars-performance.json; nothing is created.
                var performanceOutput = Path.Combine(version.GameDirectory, "tellelor", "spars-performance.json");
                arguments.Add("-Dspars.performance.telemetry=true");
                arguments.Add($"-Dspars.performance.warmupSeconds={benchmarkOptions.WarmupSeconds}");
                arguments.Add("-Dspars.performance.samples=250000");
                arguments.Add("-Dspars.performance.variant=" + variant);
                arguments.Add("-Dspars.performance.scenario=flat-250m-out-back");
                arguments.Add("-Dspars.performance.output=" + performanceOutput);
                if (benchmarkOptions.DetailedHudTelemetry)
                {
                    arguments.Add("-Dspars.performance.hudDetail=true");
                }
            }
        }
        else if (benchmarkOptions is not null)
        {
            // Options passed while developmentBenchmark is false are rejected rather than silently
            // ignored.
            throw new ArgumentException("Las opciones de benchmark solo son válidas con developmentBenchmark.", nameof(benchmarkOptions));
        }

        // Runtime properties are only injected for versions that opt in to them.
        if (version.IncludeSparsRuntimeArguments
            && !string.IsNullOrWhiteSpace(cosmeticsStateFile))
        {
            // GetFullPath resolves a relative path against the launcher's current directory, so
            // the value does not depend on the child process's working directory.
            arguments.Add(
                "-Dspars.cosmetics.state="
                + Path.GetFullPath(cosmeticsStateFile));
        }

        // Server list data lives in the vanilla game directory unless overridden.
        if (version.IncludeSparsRuntimeArguments && !developmentBenchmark)
        {
            // Benchmarks omit this property entirely. Otherwise a null override falls back to the
            // platform's vanilla folder.
            var directory = serverListDirectory ?? VanillaMinecraftDirectory();
            arguments.Add(
                "-Dspars.servers.directory="
                + Path.GetFullPath(directory));
        }

        if (version.LoggingArgument is not null
            && version.LoggingConfigurationPath is not null)
        {
            // Both the argument and the configuration path must be present; only the literal
            // ${path} token is replaced.
            arguments.Add(version.LoggingArgument.Replace(
                "${path}",
                version.LoggingConfigurationPath,
                StringComparison.Ordinal));
        }

        // The classpath and main class follow all JVM options. Anything added after MainClass,
        // bootstrap arguments included, goes to the game rather than the JVM.
        arguments.Add("-cp");
        arguments.Add(classpath);
        arguments.Add(version.MainClass);
        if (version.BootstrapArguments is not null)
        {
            arguments.AddRange(version.BootstrapArguments);
        }

        // Keys match ordinally and case-sensitively, and placeholders not listed here stay
        // unchanged. The UUID loses its dashes, leaving 32 hex characters for a standard UUID.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["${auth_player_name}"] = session.PlayerName,
            ["${version_name}"] = version.VersionId,
            ["${game_directory}"] = version.GameDirectory,
            ["${assets_root}"] = version.AssetsDirectory,
            ["${assets_index_name}"] = version.AssetIndexId,
            ["${auth_uuid}"] = session.Uuid.Replace("-", string.Empty, StringComparison.Ordinal),
            ["${auth_access_token}"] = session.AccessToken,
            ["${user_properties}"] = "{}",
            // Premium sessions report the "mojang" user type.
            ["${user_type}"] = session is PremiumGameSession ? "mojang" : session.UserType,
            ["${version_type}"] = "release",
        };

        // Substitution happens after tokenizing, so a value containing spaces, such as a game
        // directory, stays a single argument.
        foreach (var argument in LegacyArgumentTokenizer.Tokenize(version.MinecraftArguments))
        {
            var expanded = argument;
            foreach (var replacement in replacements)
            {
                expanded = expanded.Replace(replacement.Key, replacement.Value, StringComparison.Ordinal);
            }
            arguments.Add(expanded);
        }

        // Give the client an explicit resource-pack directory unless the version
        // arguments already provide one.
        if (!arguments.Contains("--resourcePackDir", StringComparer.Ordinal))
        {
            // This runs only when no exact --resourcePackDir token is already in the list. A
            // constructor directory wins; otherwise benchmarks use <game directory>/resourcepacks
            // and normal runs use the vanilla folder's resourcepacks.
            var resourcePacks = resourcePacksDirectory
                ?? (developmentBenchmark
                ? System.IO.Path.Combine(version.GameDirectory, "resourcepacks")
                : System.IO.Path.Combine(VanillaMinecraftDirectory(), "resourcepacks"));
            arguments.Add("--resourcePackDir");
            arguments.Add(System.IO.Path.GetFullPath(resourcePacks));
        }

        // Appended last, and only for Java 21 combined with the launchwrapper main class.
        if (java.MajorVersion == 21 && version.MainClass == "net.minecraft.launchwrapper.Launch")
        {
            arguments.Add("--tweakClass");
            arguments.Add("pro.spars.compat.Java21Tweaker");
        }

        return new MinecraftLaunchPlan(
            java.ExecutablePath,
            version.GameDirectory,
            arguments,
            BuildDisplayCommand(java.ExecutablePath, arguments));
    }

    /// <summary>
    /// Windows uses the roaming application-data folder, macOS uses Library/Application
    /// Support/minecraft, and any other OS uses ~/.minecraft under the user profile.
    /// </summary>
    private static string VanillaMinecraftDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".minecraft");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return OperatingSystem.IsMacOS()
            ? Path.Combine(home, "Library", "Application Support", "minecraft")
            : Path.Combine(home, ".minecraft");
    }

    /// <summary>
    /// Only the display copy hides the value after --accessToken; the real argument list keeps it.
    /// For example, [--accessToken, abc] is shown as --accessToken ***.
    /// </summary>
    private static string BuildDisplayCommand(string executable, IReadOnlyList<string> arguments)
    {
        var display = new List<string> { Quote(executable) };
        for (var index = 0; index < arguments.Count; index++)
        {
            var value = index > 0 && arguments[index - 1] == "--accessToken"
                ? "***"
                : arguments[index];
            display.Add(Quote(value));
        }
        return string.Join(' ', display);
    }

    /// <summary>
    /// Values containing whitespace are wrapped in double quotes with inner quotes
    /// backslash-escaped. All other values, including empty strings, pass through unchanged.
    /// </summary>
    private static string Quote(string value) =>
        value.Any(char.IsWhiteSpace) ? "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"" : value;

    /// <summary>
    /// HUD modules must be comma-separated lowercase ids, each 1–48 characters starting with a
    /// letter or digit (e.g. fps,cps-counter), and are allowed only with core-hud. Variant ids
    /// follow the same pattern with 1–80 characters.
    /// </summary>
    private static void ValidateBenchmarkOptions(MinecraftDevelopmentBenchmarkOptions options)
    {
        if (options.WarmupSeconds is < 0 or > 120)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "El warmup debe estar entre 0 y 120 segundos.");
        }

        if (options.ComponentProfile is not ("full" or "core-minimal" or "core-hud" or "shell"))
        {
            throw new ArgumentException("Perfil de componentes de benchmark inválido.", nameof(options));
        }
        if (!string.IsNullOrWhiteSpace(options.HudModules)
            && (!Regex.IsMatch(options.HudModules, "^[a-z0-9][a-z0-9-]{0,47}(,[a-z0-9][a-z0-9-]{0,47})*$")
                || options.ComponentProfile != "core-hud"))
        {
            throw new ArgumentException(
                "La lista de módulos HUD solo es válida para core-hud y debe contener ids separados por comas.",
                nameof(options));
        }
        if (options.DetailedHudTelemetry && !options.PerformanceTelemetry)
        {
            throw new ArgumentException("El detalle HUD requiere telemetría de rendimiento.", nameof(options));
        }
        if (!string.IsNullOrWhiteSpace(options.Variant)
            && !Regex.IsMatch(options.Variant, "^[a-z0-9][a-z0-9-]{0,79}$"))
        {
            throw new ArgumentException("El identificador de variante es inválido.", nameof(options));
        }
    }
}

/*
 * Runs a Minecraft 1.8.9 launch from the command line without the UI. RunAsync parses the
 * arguments with TryParse and builds LauncherServices from the optional data directory. It then
 * reports pending update failures and may hand off to a prepared self-update. Otherwise it
 * launches with the saved active account and settings, merged with any command-line overrides.
 * Progress and game output are written to the console. Exit codes separate outcomes: 64 for bad
 * arguments, 2 for no selected account, 1 for any exception during launch, and 0 for a started
 * launch or a handed-off update. With --wait-for-game, Minecraft's own exit code is returned
 * instead.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Application.Launching;
using TelleLor.Domain.Launching;

namespace TelleLor.Desktop.Services;

/// <summary>
/// Operational automation that exercises the same compiled launcher services as the UI without
/// injecting secrets into an unattended process or a command line.
/// </summary>
internal static class NativeLaunchCommand
{
    /// <summary>
    /// Public entry point that fixes the variant to Native; the internal overload lets other
    /// commands reuse the same flow for Forge or OptiFine.
    /// </summary>
    public static Task<int> RunAsync(string[] args)
    {
        return RunAsync(args, MinecraftClientVariant.Native);
    }

    internal static async Task<int> RunAsync(string[] args, MinecraftClientVariant clientVariant)
    {
        // Argument errors are reported before any services are created, and their exit code 64 is
        // kept apart from the runtime failures returned below.
        if (!TryParse(args, clientVariant, out NativeLaunchOptions options, out string error))
        {
            Console.Error.WriteLine(error);
            return 64;
        }

        using LauncherServices services = LauncherServices.Create(options.DataDirectory);

        // Forwards each line of game output to the console, tagging stderr lines so that, for
        // example, an error line prints as "[Minecraft:stderr] message".
        services.ProcessLauncher.OutputReceived += static (_, output) =>
        {
            Console.WriteLine($"[Minecraft{(output.IsError ? ":stderr" : string.Empty)}] {output.Message}");
        };

        try
        {
            // Settings are loaded first because they decide diagnostics, auto-update, the Java
            // path, the Java major version and memory.
            LauncherSettings settings = await services.Settings.LoadAsync();
            services.DiagnosticsReporter.Enabled = settings.SendDiagnostics;
            // Pending update failures are reported before a new update attempt can produce more of
            // them.
            await services.UpdateDiagnostics.ReportPendingFailuresAsync().ConfigureAwait(false);
            // The update check runs before the account is looked up, so a prepared update exits
            // with 0 even when no account is selected.
            if (await TryStartAutomaticUpdateAsync(services, settings).ConfigureAwait(false))
            {
                Console.WriteLine("Hay una actualización preparada; TelleLor se cerrará para aplicarla.");
                return 0;
            }

            await services.AccountManager.InitializeAsync();
            Domain.Accounts.LauncherAccount? account = await services.AccountManager.GetActiveAsync();
            if (account is null)
            {
                Console.Error.WriteLine(
                    "No hay una cuenta seleccionada. Abre TelleLor, selecciona una cuenta y vuelve a ejecutar " +
                    $"{CommandName(clientVariant)}.");
                return 2;
            }

            // A --java value takes priority over the saved Java path; without it, the saved path
            // and preferred major version are used unchanged.
            string? configuredJava = options.JavaPath ?? settings.JavaPath;
            int requiredJavaMajor = settings.PreferredJavaMajor;
            if (options.JavaPath is not null)
            {
                // Strips whitespace and surrounding quotes, then expands environment variables. A
                // JDK folder such as "C:\jdk" becomes "C:\jdk\bin\java.exe" on Windows, or
                // "jdk/bin/java" elsewhere.
                string explicitPath = Environment.ExpandEnvironmentVariables(options.JavaPath.Trim().Trim('"'));
                if (Directory.Exists(explicitPath))
                {
                    explicitPath = Path.Combine(explicitPath, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
                }

                // Normalizing to a full path lets the comparison below match the locator's
                // ExecutablePath exactly.
                explicitPath = Path.GetFullPath(explicitPath);
                // The locator may return several runtimes, so only the one whose executable equals
                // the given path is taken. The match ignores case on Windows and is exact on other
                // systems.
                JavaRuntime? explicitRuntime = (await services.JavaLocator.FindAsync(explicitPath))
                    .FirstOrDefault(runtime => string.Equals(
                        runtime.ExecutablePath,
                        explicitPath,
                        OperatingSystem.IsWindows()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal));
                // A missing, Minecraft-1.8.9-incompatible or non-64-bit runtime throws, which the
                // catch below turns into exit code 1.
                if (explicitRuntime is null || !explicitRuntime.IsCompatibleWithMinecraft189 || !explicitRuntime.Is64Bit)
                {
                    throw new InvalidOperationException("--java debe indicar una instalación Java 8 o Java 21 de 64 bits.");
                }

                // The explicit runtime's path and major version replace the saved ones, so the
                // launch asks for the Java that was actually given.
                configuredJava = explicitPath;
                requiredJavaMajor = explicitRuntime.MajorVersion;
            }

            // Memory precedence: --memory-mb, then null when automatic memory is on, then the
            // saved maximum. For example, with no flag and AutomaticMemory set, null is passed.
            int? maximumMemory = options.MaximumMemoryMb ?? (settings.AutomaticMemory
                ? null
                : settings.MaximumMemoryMb);
            var progress = new Progress<LaunchProgress>(static value =>
                Console.WriteLine($"[{value.Stage}] {value.Message}"));

            string clientDisplayName = DisplayName(clientVariant);
            Console.WriteLine($"Iniciando {clientDisplayName} con la cuenta seleccionada: {account.Username.Value}");
            Console.WriteLine("Versión objetivo: Minecraft 1.8.9 · " + clientDisplayName);
            Console.WriteLine($"Log del launcher: {services.Log.CurrentLogPath}");

            // DevelopmentBenchmark is true only when TryParse built benchmark options, which
            // happens only with --benchmark-mode.
            RunningGame game = await services.Coordinator.LaunchAsync(
                new LaunchMinecraftRequest(
                    account.Id,
                    configuredJava,
                    maximumMemory,
                    DevelopmentBenchmark: options.BenchmarkOptions is not null,
                    options.BenchmarkOptions,
                    clientVariant,
                    options.OptiFineJarPath,
                    requiredJavaMajor),
                progress);

            Console.WriteLine("Lanzamiento iniciado.");
            Console.WriteLine($"PID del proceso Java: {game.ProcessId}");
            Console.WriteLine($"Versión ejecutada: Minecraft 1.8.9 · {clientDisplayName}");
            Console.WriteLine($"Logs: {services.Log.CurrentLogPath}");

            // By default the command returns 0 as soon as the Java process has started, without
            // waiting for the game.
            if (!options.WaitForGame)
            {
                return 0;
            }

            Console.WriteLine("Esperando a que Minecraft termine (--wait-for-game)…");
            // With --wait-for-game, the command's exit code becomes Minecraft's exit code.
            int exitCode = await game.ExitCode;
            Console.WriteLine($"Minecraft terminó con código de salida {exitCode}.");
            return exitCode;
        }
        catch (Exception exception)
        {
            // Every exception, including an invalid --java, is logged with its stack, shown as a
            // message only, and mapped to 1; services are still disposed by the using declaration.
            services.Log.Error($"Falló el lanzamiento CLI de {DisplayName(clientVariant)}.", exception);
            Console.Error.WriteLine("Error de lanzamiento: " + exception.Message);
            Console.Error.WriteLine($"Logs: {services.Log.CurrentLogPath}");
            return 1;
        }
    }

    /// <summary>
    /// Overload that parses as the Native variant.
    /// </summary>
    internal static bool TryParse(
        IReadOnlyList<string> args,
        out NativeLaunchOptions options,
        out string error)
    {
        return TryParse(args, MinecraftClientVariant.Native, out options, out error);
    }

    internal static bool TryParse(
        IReadOnlyList<string> args,
        MinecraftClientVariant clientVariant,
        out NativeLaunchOptions options,
        out string error)
    {
        // Value options stay null when absent, so the launch falls back to saved settings.
        // Repeated flags overwrite earlier ones; for example, "--java a --java b" keeps b.
        string? dataDirectory = null;
        string? javaPath = null;
        int? maximumMemory = null;
        bool waitForGame = false;

        bool benchmarkMode = false;
        bool benchmarkTelemetry = false;
        // The checks after the loop compare against these defaults (15 and "full") to detect
        // benchmark options, so both places must change together.
        int warmupSeconds = 15;
        string benchmarkProfile = "full";
        string? hudModules = null;
        bool hudDetail = false;
        string? variantId = null;
        string? optiFinePath = null;

        for (int index = 0; index < args.Count; index++)
        {
            string argument = args[index];
            switch (argument)
            {
                // Each launch flag is accepted only when it names the variant the caller already
                // chose, so passing two different launch flags fails.
                case "--launch-native":
                    if (clientVariant != MinecraftClientVariant.Native)
                    {
                        options = null!;
                        error = "--launch-native no puede combinarse con --launch-forge.";
                        return false;
                    }

                    break;
                case "--launch-forge":
                    if (clientVariant != MinecraftClientVariant.Forge)
                    {
                        options = null!;
                        error = "--launch-forge no puede combinarse con --launch-native.";
                        return false;
                    }

                    break;
                case "--launch-competitive":
                    if (clientVariant != MinecraftClientVariant.OptiFine)
                    {
                        options = null!;
                        error = "No se pueden combinar variantes de lanzamiento.";
                        return false;
                    }

                    break;
                case "--wait-for-game":
                    waitForGame = true;
                    break;
                case "--benchmark-mode":
                    benchmarkMode = true;
                    break;
                case "--benchmark-telemetry":
                    benchmarkTelemetry = true;
                    break;
                case "--benchmark-hud-detail":
                    hudDetail = true;
                    break;
                case "--benchmark-warmup-seconds":
                    // Accepts 0 to 120 seconds; a missing value, non-integer or out-of-range value
                    // replaces any error from TryReadValue with one range message.
                    if (!TryReadValue(args, ref index, out string? rawWarmup, out error) ||
                        !int.TryParse(rawWarmup, out warmupSeconds) ||
                        warmupSeconds is < 0 or > 120)
                    {
                        options = null!;
                        error = "--benchmark-warmup-seconds requiere un entero entre 0 y 120.";
                        return false;
                    }

                    break;
                case "--benchmark-profile":
                    // Only the four listed profile names pass, compared case-sensitively.
                    if (!TryReadValue(args, ref index, out benchmarkProfile!, out error) ||
                        benchmarkProfile is not ("full" or "core-minimal" or "core-hud" or "shell"))
                    {
                        options = null!;
                        error = "--benchmark-profile admite full, core-minimal, core-hud o shell.";
                        return false;
                    }

                    break;
                case "--benchmark-hud-modules":
                    // Accepts a comma list of ids, each 1 to 48 lowercase letters, digits or
                    // hyphens and not starting with a hyphen. "fps,cps-counter" passes; "FPS",
                    // "a,,b" and "-x" fail.
                    if (!TryReadValue(args, ref index, out hudModules!, out error) ||
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            hudModules,
                            "^[a-z0-9][a-z0-9-]{0,47}(,[a-z0-9][a-z0-9-]{0,47})*$"))
                    {
                        options = null!;
                        error = "--benchmark-hud-modules requiere ids válidos separados por comas.";
                        return false;
                    }

                    break;
                case "--benchmark-variant":
                    // A single id of 1 to 80 lowercase letters, digits or hyphens, not starting
                    // with a hyphen.
                    if (!TryReadValue(args, ref index, out variantId!, out error) ||
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            variantId,
                            "^[a-z0-9][a-z0-9-]{0,79}$"))
                    {
                        options = null!;
                        error = "--benchmark-variant requiere un identificador seguro.";
                        return false;
                    }

                    break;
                // The data directory is not checked here; LauncherServices.Create receives it as
                // given.
                case "--data-dir":
                    if (!TryReadValue(args, ref index, out dataDirectory!, out error))
                    {
                        options = null!;
                        return false;
                    }

                    break;
                case "--java":
                    if (!TryReadValue(args, ref index, out javaPath!, out error))
                    {
                        options = null!;
                        return false;
                    }

                    break;
                case "--memory-mb":
                    // Only integers above zero pass; "--memory-mb 0" or "--memory-mb 2G" fail with
                    // the same message.
                    if (!TryReadValue(args, ref index, out string? rawMemory, out error) ||
                        !int.TryParse(rawMemory, out int parsedMemory) ||
                        parsedMemory <= 0)
                    {
                        options = null!;
                        error = "--memory-mb requiere un entero positivo.";
                        return false;
                    }

                    maximumMemory = parsedMemory;
                    break;
                case "--optifine":
                    // OptiFine jar paths are refused for Native and accepted for both Forge and
                    // OptiFine.
                    if (clientVariant == MinecraftClientVariant.Native)
                    {
                        options = null!;
                        error = "--optifine solo es válido con --launch-forge.";
                        return false;
                    }

                    if (!TryReadValue(args, ref index, out optiFinePath!, out error))
                    {
                        options = null!;
                        return false;
                    }

                    break;
                // Any other token fails, including stray values that no preceding flag consumed.
                default:
                    options = null!;
                    error = "Opción no reconocida para " + CommandName(clientVariant) + ": " + argument;
                    return false;
            }
        }

        // Cross-option rules run after the loop, so the order of flags on the command line does
        // not matter.
        if (!benchmarkMode &&
            (benchmarkTelemetry || warmupSeconds != 15 || benchmarkProfile != "full" || hudModules is not null ||
             hudDetail || variantId is not null))
        {
            options = null!;
            error = "Las opciones --benchmark-* requieren --benchmark-mode.";
            return false;
        }

        // Benchmark mode is allowed only for the Native variant.
        if (clientVariant != MinecraftClientVariant.Native && benchmarkMode)
        {
            options = null!;
            error = "El benchmark interno de Spars Native no puede activarse en la variante Forge + OptiFine.";
            return false;
        }

        // HUD modules require the core-hud profile; the check needs both flags to have been read.
        if (hudModules is not null && benchmarkProfile != "core-hud")
        {
            options = null!;
            error = "--benchmark-hud-modules requiere --benchmark-profile core-hud.";
            return false;
        }

        if (hudDetail && !benchmarkTelemetry)
        {
            options = null!;
            error = "--benchmark-hud-detail requiere --benchmark-telemetry.";
            return false;
        }

        // Benchmark options are built only in benchmark mode; otherwise null signals a normal
        // launch.
        MinecraftDevelopmentBenchmarkOptions? benchmarkOptions = benchmarkMode
            ? new MinecraftDevelopmentBenchmarkOptions(
                benchmarkTelemetry,
                warmupSeconds,
                benchmarkProfile,
                hudModules,
                hudDetail,
                variantId)
            : null;
        options = new NativeLaunchOptions(dataDirectory, javaPath, maximumMemory, waitForGame, benchmarkOptions, optiFinePath);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads the argument after a flag and advances index past it, so the loop does not treat the
    /// value as a flag. Any non-blank token is taken, so "--java --wait-for-game" uses the second
    /// flag as the path.
    /// </summary>
    private static bool TryReadValue(
        IReadOnlyList<string> args,
        ref int index,
        out string value,
        out string error)
    {
        // Fails when the flag is last or its value is blank, using the flag name in the message.
        if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]))
        {
            value = null!;
            error = args[index] + " requiere un valor.";
            return false;
        }

        value = args[++index];
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns true only when an update was prepared and its apply started, which tells RunAsync to
    /// exit without launching.
    /// </summary>
    internal static async Task<bool> TryStartAutomaticUpdateAsync(LauncherServices services, LauncherSettings settings)
    {
        // The skip variable is read and then removed from this process's environment, so it
        // suppresses only this one check and is not inherited by processes started afterwards.
        bool skipOnce = Environment.GetEnvironmentVariable("SPARS_SKIP_AUTO_UPDATE_ONCE") == "1";
        Environment.SetEnvironmentVariable("SPARS_SKIP_AUTO_UPDATE_ONCE", null);
        // Auto-update runs only when enabled in settings, not skipped, and on Windows.
        if (!settings.AutoUpdate || skipOnce || !OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var progress = new Progress<Domain.Updates.ClientUpdateProgress>(
                value => Console.WriteLine($"[Actualización:{value.Stage}] {value.Message}"));
            Domain.Updates.PreparedLauncherUpdate? update = await services.SelfUpdater
                .PrepareAsync(progress).ConfigureAwait(false);
            // A null update means nothing to apply, and the launch continues.
            if (update is null)
            {
                return false;
            }

            // Settings are saved before the apply starts.
            await services.Settings.SaveAsync(settings).ConfigureAwait(false);
            services.SelfUpdater.StartApply(update);
            return true;
        }
        catch (Exception exception)
        {
            services.Log.Error("La actualización automática del launcher falló.", exception);
            await services.UpdateDiagnostics.ReportEventAsync(
                "launcher_update_failure",
                1,
                [exception.ToString()]).ConfigureAwait(false);
            Console.Error.WriteLine("No se pudo comprobar la actualización; se continuará con el lanzamiento normal.");
            return false;
        }
    }

    /// <summary>
    /// Maps a variant back to its command flag for messages; any value other than Forge or OptiFine
    /// gives "--launch-native".
    /// </summary>
    private static string CommandName(MinecraftClientVariant variant)
    {
        return variant == MinecraftClientVariant.Forge
            ? "--launch-forge"
            : variant == MinecraftClientVariant.OptiFine
                ? "--launch-competitive"
                : "--launch-native";
    }

    /// <summary>
    /// Console label for the variant; unlisted values fall back to the Native name.
    /// </summary>
    private static string DisplayName(MinecraftClientVariant variant)
    {
        return variant switch
        {
            MinecraftClientVariant.Forge => "Forge 11.15.1.2318 + OptiFine HD U M5",
            MinecraftClientVariant.OptiFine => "Spars Competitive · Forge + OptiFine",
            _ => "Spars Native",
        };
    }

    /// <summary>
    /// Parsed command-line values; null fields mean "use the saved setting", and BenchmarkOptions
    /// is null unless --benchmark-mode was given.
    /// </summary>
    internal sealed record NativeLaunchOptions(
        string? DataDirectory,
        string? JavaPath,
        int? MaximumMemoryMb,
        bool WaitForGame,
        MinecraftDevelopmentBenchmarkOptions? BenchmarkOptions,
        string? OptiFineJarPath);
}

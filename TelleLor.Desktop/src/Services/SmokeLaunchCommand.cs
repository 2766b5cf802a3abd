/*
 * Runs a command-line smoke test that launches Minecraft 1.8.9 through the launcher's services,
 * with either the native client or a plain vanilla reference, and turns what it sees into a
 * process exit code. RunAsync checks the options, picks or creates an account, launches the game,
 * then races four things: the game exiting, a failure line in its output, an optional report file
 * and a timer. An output handler is subscribed before launch and fills two completion sources,
 * which the outcome checks read afterwards. LaunchVanillaAsync builds a vanilla launch plan inside
 * a launch reservation, and WaitForFileAsync polls for a report written after the launch began.
 */
using TelleLor.Infrastructure.Minecraft;

namespace TelleLor.Desktop.Services;

internal static class SmokeLaunchCommand
{
    /// <summary>
    /// Exit codes are 0 for success, 1 for any exception, 2 for an early or unconfirmed exit, 3 for
    /// a failure line, 4 when the native core never confirmed loading, 5 for a missing report and
    /// 64 for invalid options.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var dataDirectory = ReadOption(args, "--data-dir");
        var javaPath = ReadOption(args, "--java");
        var requestedUsername = ReadOption(args, "--username");
        var useSelectedAccount = args.Contains("--use-selected-account", StringComparer.Ordinal);
        // A missing or non-numeric value falls back to 20 seconds, and memory falls back to 2048
        // MB the same way.
        var waitSeconds = int.TryParse(ReadOption(args, "--wait-seconds"), out var parsedWait) ? parsedWait : 20;
        var maximumMemoryMb = int.TryParse(ReadOption(args, "--memory-mb"), out var parsedMemory) ? parsedMemory : 2048;
        var completionFile = ReadOption(args, "--completion-file");
        var clientMode = ReadOption(args, "--client-mode") ?? "native";
        var vanilla = clientMode.Equals("vanilla", StringComparison.OrdinalIgnoreCase);
        // The mode is compared ignoring case, so "Vanilla" is accepted, while any value other than
        // native or vanilla returns 64 before anything is launched.
        if (!vanilla && !clientMode.Equals("native", StringComparison.OrdinalIgnoreCase))
        {
            await Console.Error.WriteLineAsync("--client-mode solo admite native o vanilla.");
            return 64;
        }
        // The report file is only awaited for the native client, so vanilla together with
        // --completion-file is rejected.
        if (vanilla && completionFile is not null)
        {
            await Console.Error.WriteLineAsync("Vanilla no contiene telemetría Spars; captura sus métricas con una herramienta externa.");
            return 64;
        }
        if (useSelectedAccount && requestedUsername is not null)
        {
            await Console.Error.WriteLineAsync("Usa --use-selected-account o --username, no ambos.");
            return 64;
        }
        // The range is inclusive: 512 and 32768 pass, while 511 returns 64.
        if (maximumMemoryMb is < 512 or > 32_768)
        {
            await Console.Error.WriteLineAsync("--memory-mb debe estar entre 512 y 32768.");
            return 64;
        }

        using var services = LauncherServices.Create(dataDirectory);
        // RunContinuationsAsynchronously keeps code awaiting these sources from running inline on
        // the thread that raises OutputReceived when TrySetResult is called.
        var nativeLoaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var nativeFailed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before launch so that no early output line is missed.
        // TrySetResult ignores later calls, so only the first failure message is kept.
        services.ProcessLauncher.OutputReceived += (_, output) =>
        {
            Console.WriteLine($"[Minecraft{(output.IsError ? ":stderr" : string.Empty)}] {output.Message}");
            if (output.Message.Contains("TelleLor Native core loaded", StringComparison.Ordinal))
            {
                nativeLoaded.TrySetResult();
            }
            if (output.Message.Contains("LinkageError", StringComparison.Ordinal)
                || output.Message.Contains("Disabled failing Spars listener", StringComparison.Ordinal))
            {
                nativeFailed.TrySetResult(output.Message);
            }
        };
        try
        {
            await services.AccountManager.InitializeAsync();
            TelleLor.Domain.Accounts.LauncherAccount account;
            if (useSelectedAccount)
            {
                account = await services.AccountManager.GetActiveAsync()
                    ?? throw new InvalidOperationException("No hay una cuenta seleccionada para la referencia Vanilla.");
            }
            else
            {
                // An offline account with exactly the same username is reused instead of being
                // added again, and either way it becomes the selected account.
                var offlineUsername = requestedUsername ?? "SparsSmoke";
                var existing = (await services.AccountManager.GetAllAsync())
                    .OfType<TelleLor.Domain.Accounts.OfflineAccount>()
                    .FirstOrDefault(candidate => candidate.Username.Value == offlineUsername);
                account = existing ?? await services.AccountManager.AddOfflineAsync(offlineUsername);
                await services.AccountManager.SelectAsync(account.Id);
            }
            var progress = new Progress<TelleLor.Domain.Launching.LaunchProgress>(value =>
                Console.WriteLine($"[{value.Stage}] {value.Message}"));
            // This is taken before launch, so only a report written after this moment counts as
            // this run's result.
            var launchStarted = DateTime.UtcNow;
            var game = vanilla
                ? await LaunchVanillaAsync(services, account, javaPath, maximumMemoryMb, progress)
                : await services.Coordinator.LaunchAsync(new(account.Id, javaPath), progress);
            Console.WriteLine($"Minecraft PID: {game.ProcessId}");
            // The timer and the file wait both start only after launch returns, and both use
            // waitSeconds as their limit.
            var waitDelay = Task.Delay(TimeSpan.FromSeconds(waitSeconds));
            var completion = completionFile is null
                ? null
                : WaitForFileAsync(completionFile, launchStarted, TimeSpan.FromSeconds(waitSeconds));
            // WhenAny hands back whichever task finished first, and the checks below identify it
            // by reference.
            var observed = completion is null
                ? await Task.WhenAny(game.ExitCode, nativeFailed.Task, waitDelay)
                : await Task.WhenAny(game.ExitCode, nativeFailed.Task, completion, waitDelay);
            if (observed == game.ExitCode)
            {
                var exitCode = await game.ExitCode;
                // For the native client a clean exit only counts if the "core loaded" line was
                // seen; vanilla prints no such line.
                if (exitCode == 0 && (vanilla || nativeLoaded.Task.IsCompletedSuccessfully))
                {
                    Console.WriteLine("SMOKE_OK: Minecraft se cerró limpiamente después de cargar el cliente esperado.");
                    return 0;
                }
                await Console.Error.WriteLineAsync($"Minecraft terminó antes de completar la prueba (código {exitCode}).");
                return 2;
            }
            if (observed == nativeFailed.Task)
            {
                await Console.Error.WriteLineAsync("Spars Native falló durante el arranque: " + await nativeFailed.Task);
                game.Stop();
                // If the game hasn't exited within 10 seconds, WaitAsync throws TimeoutException,
                // which the catch below turns into exit code 1.
                await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                return 3;
            }
            // A false result means the file wait timed out, so control falls through to the
            // timeout checks below.
            if (completion is not null && observed == completion && await completion)
            {
                if (!nativeLoaded.Task.IsCompletedSuccessfully)
                {
                    await Console.Error.WriteLineAsync("El reporte apareció, pero Spars Native no confirmó su carga.");
                    game.Stop();
                    await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                    return 4;
                }
                Console.WriteLine("BENCHMARK_CAPTURED: " + Path.GetFullPath(completionFile!));
                game.Stop();
                await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                return 0;
            }
            // Reaching this point means the timer won or the report wait returned false, with the
            // game still running.
            if (vanilla)
            {
                Console.WriteLine($"SMOKE_OK: Minecraft vanilla de referencia siguió activo durante {waitSeconds} segundos.");
                game.Stop();
                await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                return 0;
            }
            if (!nativeLoaded.Task.IsCompletedSuccessfully)
            {
                await Console.Error.WriteLineAsync("Minecraft siguió activo, pero el core Spars Native no confirmó su carga.");
                game.Stop();
                await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                return 4;
            }
            // A report was requested but none newer than the launch appeared in time.
            if (completionFile is not null)
            {
                await Console.Error.WriteLineAsync("Minecraft siguió activo, pero no se recibió el reporte de F9.");
                game.Stop();
                await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
                return 5;
            }
            Console.WriteLine($"SMOKE_OK: Minecraft y Spars Native siguieron activos durante {waitSeconds} segundos.");
            game.Stop();
            await game.ExitCode.WaitAsync(TimeSpan.FromSeconds(10));
            return 0;
        }
        catch (Exception exception)
        {
            services.Log.Error("Falló la prueba integral.", exception);
            await Console.Error.WriteLineAsync(exception.Message);
            // The log path is printed so the caller can find the full logged exception.
            await Console.Error.WriteLineAsync("Log: " + services.Log.CurrentLogPath);
            return 1;
        }
    }

    private static async Task<TelleLor.Application.Abstractions.RunningGame> LaunchVanillaAsync(
        LauncherServices services,
        TelleLor.Domain.Accounts.LauncherAccount account,
        string? configuredJava,
        int maximumMemoryMb,
        IProgress<TelleLor.Domain.Launching.LaunchProgress> progress)
    {
        // The reservation is disposed in the finally block whether or not the launch succeeds.
        var reservation = await services.ProcessLauncher.ReserveLaunchAsync();
        try
        {
            var runtimes = await services.JavaLocator.FindAsync(configuredJava);
            // The first runtime marked compatible with 1.8.9 is used. If none is found,
            // JavaNotFoundException propagates to RunAsync, which returns 1.
            var java = runtimes.FirstOrDefault(runtime => runtime.IsCompatibleWithMinecraft189)
                ?? throw new TelleLor.Application.Exceptions.JavaNotFoundException();
            var installer = new MinecraftInstaller(services.Paths, services.HttpClient, services.Log);
            var prepared = await installer.PrepareVanillaBenchmarkAsync(
                "1.8.9", progress, default);
            // The session is resolved from the selected account, so the vanilla run uses the same
            // account handling as the native path.
            var session = await services.SessionResolver.ResolveAsync(account);
            var planFactory = new Minecraft189LaunchPlanFactory(
                null, "spars-vanilla-reference", "1.8.9", null, null);
            var plan = planFactory.Create(java, prepared, session, maximumMemoryMb, false);
            services.Log.Info("Iniciando referencia vanilla: " + plan.DisplayCommand);
            // The plan is launched through the reservation, not directly, so the launch happens
            // under the reservation taken above.
            return await reservation.LaunchAsync(plan);
        }
        finally
        {
            reservation?.Dispose();
        }
    }

    private static async Task<bool> WaitForFileAsync(string path, DateTime writtenAfter, TimeSpan timeout)
    {
        // Polls every 100 ms. It returns false on timeout instead of throwing. A report left by an
        // earlier run is older than this launch and doesn't count; a missing file reads as 1601.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.GetLastWriteTimeUtc(path) >= writtenAfter) return true;
            await Task.Delay(100);
        }
        // One last check after the deadline, so a file written during the final delay still
        // counts.
        return File.GetLastWriteTimeUtc(path) >= writtenAfter;
    }

    /// <summary>
    /// Returns the value that follows the first exact, case-sensitive match. The loop stops one
    /// short of the end, so a name given as the last argument yields null: ["--java", "x"] gives
    /// "x", while ["--java"] gives null.
    /// </summary>
    private static string? ReadOption(IReadOnlyList<string> args, string name)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (args[index] == name)
            {
                return args[index + 1];
            }
        }
        return null;
    }
}

using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Infrastructure.Java;
using TelleLor.Infrastructure.Minecraft;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Tests.Infrastructure;

public sealed class JavaAndProcessTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("tellelor-java-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// A Java home whose bin/java answers the probe with the given text and exit code.
    /// </summary>
    private string FakeJavaHome(string name, string answer, int exitCode)
    {
        var bin = Directory.CreateDirectory(Path.Combine(_directory, name, "bin")).FullName;
        var java = Path.Combine(bin, "java");
        File.WriteAllText(java, $"#!/bin/sh\ncat >&2 <<'EOF'\n{answer}\nEOF\nexit {exitCode}\n");
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Combine(_directory, name);
    }

    [Fact]
    public async Task The_locator_reads_Java_8_and_21_and_skips_a_failing_probe()
    {
        var locator = new JavaLocator(new AppPaths(_directory));
        var java8 = FakeJavaHome("jdk8", "    sun.arch.data.model = 64\nopenjdk version \"1.8.0_402\"", 0);
        var java21 = FakeJavaHome("jdk21-32", "    sun.arch.data.model = 32\nopenjdk version \"21.0.5\" 2024-10-15", 0);
        var broken = FakeJavaHome("broken", "Error: could not open jvm.cfg", 1);

        var found8 = (await locator.FindAsync(java8)).Single(runtime => runtime.ExecutablePath == Path.Combine(java8, "bin", "java"));
        var found21 = (await locator.FindAsync(java21)).Single(runtime => runtime.ExecutablePath.StartsWith(java21, StringComparison.Ordinal));

        Assert.Equal((8, 64), (found8.MajorVersion, found8.ArchitectureBits));
        Assert.Equal((21, 32), (found21.MajorVersion, found21.ArchitectureBits));
        Assert.DoesNotContain(await locator.FindAsync(broken), runtime => runtime.ExecutablePath.StartsWith(broken, StringComparison.Ordinal));
    }

    [Fact]
    public async Task One_game_runs_at_a_time_and_its_output_and_exit_code_arrive()
    {
        var paths = new AppPaths(_directory);
        var launcher = new MinecraftProcessLauncher(paths, new LaunchRecorder());
        var lines = new List<(string, bool)>();
        launcher.OutputReceived += (_, output) => { lock (lines) lines.Add((output.Message, output.IsError)); };

        RunningGame game;
        using (var reservation = await launcher.ReserveLaunchAsync())
        {
            game = await reservation.LaunchAsync(new MinecraftLaunchPlan(
                "/bin/sh", Path.Combine(_directory, "game"), ["-c", "echo hello; echo broken >&2; sleep 1; exit 3"], "sh"));
        }

        Assert.True(File.Exists(paths.RunningGameStateFile));
        await Assert.ThrowsAsync<LauncherException>(() => launcher.ReserveLaunchAsync());
        Assert.Equal(3, await game.ExitCode);
        Assert.Equal([("hello", false), ("broken", true)], lines.OrderBy(line => line.Item2));
        Assert.False(File.Exists(paths.RunningGameStateFile));
        (await launcher.ReserveLaunchAsync()).Dispose();
    }
}

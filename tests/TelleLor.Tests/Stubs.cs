using System.Diagnostics;

namespace TelleLor.Tests;

/// <summary>
/// The stand-ins in stubs/: a data folder seeded as a finished 1.8.9 download, and the Java 8
/// stand-in that runs the stand-in game.
/// </summary>
internal static class Stubs
{
    private static readonly object SeedGate = new();

    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    public static string Java8 => Path.Combine(Root, "stubs", "java8", "bin", "java");

    static Stubs()
    {
        // The stand-in game stays only a moment, so launch tests end quickly.
        Environment.SetEnvironmentVariable("STUB_GAME_SECONDS", "1");
    }

    public static string SeededDataDirectory()
    {
        var directory = Directory.CreateTempSubdirectory("tellelor-seeded-").FullName;
        // One seeding at a time: the first one also builds the game jar.
        lock (SeedGate)
        {
            using var seed = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Root, "stubs", "seed-minecraft.sh"), directory])
            {
                RedirectStandardOutput = true,
            })!;
            seed.StandardOutput.ReadToEnd();
            seed.WaitForExit();
            Assert.Equal(0, seed.ExitCode);
        }
        return directory;
    }

    private static string FindRoot(string start) =>
        File.Exists(Path.Combine(start, "TelleLor.sln")) ? start : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(start))!);
}

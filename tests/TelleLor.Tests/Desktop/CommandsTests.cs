/*
 * Runs the desktop launch commands end to end against a freshly seeded data directory and a stub
 * Java 8, checking exit codes, log text and the errors from option parsing. The log assertions use
 * Single, so each test expects its run to leave exactly one file in the logs folder.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Desktop.Services;

namespace TelleLor.Tests.Desktop;

public sealed class CommandsTests
{
    [Fact]
    public async Task The_native_launch_waits_for_an_account_then_runs_the_game()
    {
        var data = Stubs.SeededDataDirectory();
        string[] args = ["--launch-native", "--data-dir", data, "--java", Stubs.Java8, "--wait-for-game"];

        // The seeded folder holds no account yet, so the first run returns 2.
        Assert.Equal(2, await NativeLaunchCommand.RunAsync(args, MinecraftClientVariant.Native));

        // The account is added through a separate LauncherServices, which is disposed before the
        // second run. That run then returns 0 and logs game exit code 0.
        using (var services = LauncherServices.Create(data))
        {
            await services.AccountManager.InitializeAsync();
            await services.AccountManager.AddOfflineAsync("Steve");
        }
        Assert.Equal(0, await NativeLaunchCommand.RunAsync(args, MinecraftClientVariant.Native));
        Assert.Contains("Minecraft terminó con código 0.", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "logs")).Single()));
    }

    [Fact]
    public async Task The_smoke_run_waits_for_a_new_report_not_one_left_by_an_earlier_run()
    {
        var data = Stubs.SeededDataDirectory();
        var report = Path.Combine(data, "report.json");
        // An earlier report.json already exists before the run. The command still returns 0 and
        // logs game exit code 0 within the 10-second wait.
        File.WriteAllText(report, "{}");

        Assert.Equal(0, await SmokeLaunchCommand.RunAsync(
            ["--smoke-launch", "--data-dir", data, "--java", Stubs.Java8, "--wait-seconds", "10", "--completion-file", report]));
        Assert.Contains("Minecraft terminó con código 0.", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "logs")).Single()));
    }

    [Fact]
    public async Task The_vanilla_reference_gets_no_Spars_runtime_arguments()
    {
        var data = Stubs.SeededDataDirectory();

        Assert.Equal(0, await SmokeLaunchCommand.RunAsync(
            ["--smoke-launch", "--client-mode", "vanilla", "--data-dir", data, "--java", Stubs.Java8, "--wait-seconds", "10"]));
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "logs")).Single());
        Assert.Contains("Iniciando referencia vanilla:", log);
        // In vanilla client mode the logged launch carries no "-Dspars." argument.
        Assert.DoesNotContain("-Dspars.", log);
    }

    /// <summary>
    /// Each row gives the variant, a space-separated argument string and the exact error text that
    /// TryParse must report when it returns false; for example, --memory-mb 0 is refused because
    /// the value must be positive.
    /// </summary>
    [Theory]
    [InlineData(MinecraftClientVariant.Native, "--launch-forge", "--launch-forge no puede combinarse con --launch-native.")]
    [InlineData(MinecraftClientVariant.Native, "--benchmark-profile core-hud", "Las opciones --benchmark-* requieren --benchmark-mode.")]
    [InlineData(MinecraftClientVariant.Forge, "--benchmark-mode", "El benchmark interno de Spars Native no puede activarse en la variante Forge + OptiFine.")]
    [InlineData(MinecraftClientVariant.Native, "--benchmark-mode --benchmark-hud-modules fps", "--benchmark-hud-modules requiere --benchmark-profile core-hud.")]
    [InlineData(MinecraftClientVariant.Native, "--benchmark-mode --benchmark-hud-detail", "--benchmark-hud-detail requiere --benchmark-telemetry.")]
    [InlineData(MinecraftClientVariant.Native, "--memory-mb 0", "--memory-mb requiere un entero positivo.")]
    public void Launch_options_that_break_a_rule_are_refused(MinecraftClientVariant variant, string args, string error)
    {
        Assert.False(NativeLaunchCommand.TryParse(args.Split(' '), variant, out _, out var actual));
        Assert.Equal(error, actual);
    }

    [Fact]
    public void Core_hud_benchmark_options_are_accepted()
    {
        // This overload takes no variant. The parsed benchmark options hold only the profile and
        // HUD modules, and every other field is left at its default.
        Assert.True(NativeLaunchCommand.TryParse(
            "--benchmark-mode --benchmark-profile core-hud --benchmark-hud-modules fps,cps".Split(' '), out var options, out _));
        Assert.Equal(new MinecraftDevelopmentBenchmarkOptions(ComponentProfile: "core-hud", HudModules: "fps,cps"), options.BenchmarkOptions);
    }

    /// <summary>
    /// Each of these argument sets makes the smoke command return 64: forge mode, a completion file
    /// with vanilla mode, a selected account together with a username, and 256 MB of memory.
    /// </summary>
    [Theory]
    [InlineData("--smoke-launch --client-mode forge")]
    [InlineData("--smoke-launch --client-mode vanilla --completion-file report.json")]
    [InlineData("--smoke-launch --use-selected-account --username Steve")]
    [InlineData("--smoke-launch --memory-mb 256")]
    public async Task Smoke_argument_errors_exit_64(string args)
    {
        Assert.Equal(64, await SmokeLaunchCommand.RunAsync(args.Split(' ')));
    }
}

using TelleLor.Application.Abstractions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;
using TelleLor.Infrastructure.Minecraft;

namespace TelleLor.Tests.Infrastructure;

public sealed class Minecraft189LaunchPlanFactoryTests
{
    /// <summary>
    /// The log4j option carries a ${path} placeholder that is filled from "safe.xml", and the
    /// version's own tweaker is "native.Tweaker".
    /// </summary>
    private static readonly PreparedMinecraftVersion Version = new(
        "1.8.9", "net.minecraft.launchwrapper.Launch",
        "--username ${auth_player_name} --accessToken ${auth_access_token} --userType ${user_type}",
        "client.jar", "libs", ["a.jar", "b.jar"], "assets", "1.8", "natives", "game",
        "-Dlog4j.configurationFile=${path}", "safe.xml", ["--tweakClass", "native.Tweaker"], false);

    private static readonly GameSession Session = new(OfflineAccount.Create("Steve"), "Steve", "uuid", "secret-token", "legacy");

    /// <summary>
    /// A relative resource pack folder; the plan is expected to pass it on as an absolute path.
    /// </summary>
    private static readonly Minecraft189LaunchPlanFactory Factory = new(resourcePacksDirectory: "packs");

    [Fact]
    public void Options_come_before_the_classpath_then_bootstrap_then_game_arguments_with_the_token_masked()
    {
        var plan = Factory.Create(new JavaRuntime("/java8/bin/java", 8, "Java 8", 64), Version, Session, 1024);

        // Everything before "-cp" counts as a JVM option. The element right after it is the
        // classpath, joined with the platform path separator.
        var cp = plan.Arguments.ToList().IndexOf("-cp");
        // With a 1024 MB limit the plan starts the heap at -Xms512M and caps it at -Xmx1024M.
        Assert.Equal(["-Xms512M", "-Xmx1024M"], plan.Arguments.Take(2));
        Assert.Contains("-Dlog4j.configurationFile=safe.xml", plan.Arguments.Take(cp));
        Assert.Equal(
            ["a.jar" + Path.PathSeparator + "b.jar", "net.minecraft.launchwrapper.Launch", "--tweakClass", "native.Tweaker",
                "--username", "Steve", "--accessToken", "secret-token", "--userType", "legacy", "--resourcePackDir", Path.GetFullPath("packs")],
            plan.Arguments.Skip(cp + 1));
        // A Java 8 runtime gets no --add-opens options. Those appear only in the Java 21 case
        // below.
        Assert.DoesNotContain(plan.Arguments, argument => argument.StartsWith("--add-opens", StringComparison.Ordinal));
        // DisplayCommand masks the token as ***, while Arguments still carry the real value.
        Assert.Contains("--accessToken *** ", plan.DisplayCommand);
        Assert.DoesNotContain("secret-token", plan.DisplayCommand);
    }

    [Fact]
    public void Java_21_gets_the_compatibility_loader_and_tweaker()
    {
        var plan = Factory.Create(new JavaRuntime("/java21/bin/java", 21, "Java 21", 64), Version, Session, 1024);

        Assert.Contains("-Djava.system.class.loader=pro.spars.compat.LegacySystemLoader", plan.Arguments);
        Assert.Contains("--add-opens=java.base/java.lang=ALL-UNNAMED", plan.Arguments);
        // The compatibility tweaker pair must be the last two arguments, after the game arguments.
        Assert.Equal(["--tweakClass", "pro.spars.compat.Java21Tweaker"], plan.Arguments.TakeLast(2));
    }

    [Fact]
    public void Benchmark_options_are_checked()
    {
        var java = new JavaRuntime("/java8/bin/java", 8, "Java 8", 64);

        // Benchmark options are refused unless the fifth argument is true. Even then, HudModules
        // or DetailedHudTelemetry alone are refused.
        Assert.Throws<ArgumentException>(() => Factory.Create(java, Version, Session, 1024, false, new MinecraftDevelopmentBenchmarkOptions()));
        Assert.Throws<ArgumentException>(() => Factory.Create(java, Version, Session, 1024, true, new MinecraftDevelopmentBenchmarkOptions(HudModules: "fps")));
        Assert.Throws<ArgumentException>(() => Factory.Create(java, Version, Session, 1024, true, new MinecraftDevelopmentBenchmarkOptions(DetailedHudTelemetry: true)));
        var plan = Factory.Create(java, Version, Session, 1024, true, new MinecraftDevelopmentBenchmarkOptions(true, ComponentProfile: "core-hud"));
        // The variant name is built from "spars-native", the "core-hud" profile and "profiling".
        Assert.Contains("-Dspars.benchmark.variant=spars-native-core-hud-profiling", plan.Arguments);
    }
}

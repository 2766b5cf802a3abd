using Avalonia;
using TelleLor.Application.Abstractions;
using TelleLor.Desktop.Services;

namespace TelleLor.Desktop;

internal static class Program
{
    /// <summary>
    /// The launch and smoke commands run without a window and exit with their own code; anything
    /// else opens the window, where App itself handles --apply-update.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--launch-native", StringComparer.Ordinal))
            return NativeLaunchCommand.RunAsync(args, MinecraftClientVariant.Native).GetAwaiter().GetResult();
        if (args.Contains("--launch-forge", StringComparer.Ordinal))
            return NativeLaunchCommand.RunAsync(args, MinecraftClientVariant.Forge).GetAwaiter().GetResult();
        if (args.Contains("--launch-competitive", StringComparer.Ordinal))
            return NativeLaunchCommand.RunAsync(args, MinecraftClientVariant.OptiFine).GetAwaiter().GetResult();
        if (args.Contains("--smoke-launch", StringComparer.Ordinal))
            return SmokeLaunchCommand.RunAsync(args).GetAwaiter().GetResult();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

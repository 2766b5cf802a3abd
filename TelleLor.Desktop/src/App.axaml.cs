/*
 * Starts the desktop app in one of two modes. With an "--apply-update" argument it shows only the
 * update window and builds no launcher services; otherwise it creates the services, the main view
 * model and the main window. Opening the window writes the update-ready marker, then initializes
 * the view model; exiting waits for view model shutdown before disposing the services they share.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TelleLor.Desktop.Services;
using TelleLor.Desktop.ViewModels;
using TelleLor.Desktop.Views;

namespace TelleLor.Desktop;

public partial class App : Avalonia.Application
{
    private LauncherServices? _services;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A null Args does not compare as true, so a missing argument list takes the normal
            // path; matching is exact and case-sensitive.
            if (desktop.Args?.Contains("--apply-update", StringComparer.Ordinal) == true)
            {
                desktop.MainWindow = new UpdateWindow(desktop.Args, desktop);
                base.OnFrameworkInitializationCompleted();
                return;
            }

            _services = LauncherServices.Create(null);
            var viewModel = new MainViewModel(_services);
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel
            };
            desktop.MainWindow.Opened += (_, _) => MarkUpdatedLauncherReady(_services.Paths.LauncherUpdatesDirectory);
            desktop.MainWindow.Opened += async (_, _) => await viewModel.InitializeAsync();
            viewModel.UpdateRestartRequested += () => desktop.Shutdown();
            desktop.Exit += (_, _) =>
            {
                // Blocks until shutdown finishes, so the shutdown completes before the services it
                // uses are disposed on the next line.
                viewModel.ShutdownAsync().GetAwaiter().GetResult();
                _services.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Writes the restart-ready marker so the update helper knows the updated launcher has started.
    /// </summary>
    private static void MarkUpdatedLauncherReady(string allowedDirectory)
    {
        var readyFile = Environment.GetEnvironmentVariable("SPARS_UPDATE_RESTART_READY");
        if (string.IsNullOrWhiteSpace(readyFile))
        {
            return;
        }

        try
        {
            var fullReadyFile = Path.GetFullPath(readyFile);
            // The trailing separator forces a directory boundary: with "/a/upd" as the allowed
            // directory, "/a/updX/ready" fails the prefix check while "/a/upd/ready" passes.
            var fullAllowedDirectory = Path.GetFullPath(allowedDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!fullReadyFile.StartsWith(fullAllowedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            File.WriteAllText(fullReadyFile, "ready");
            // Clearing the variable makes any later call in this process return at the empty
            // check.
            Environment.SetEnvironmentVariable("SPARS_UPDATE_RESTART_READY", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to write the marker should not prevent the launcher's interface from starting.
        }
    }
}

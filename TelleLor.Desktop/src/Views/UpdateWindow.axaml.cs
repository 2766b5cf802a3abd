/*
 * Builds a fixed-size window in code that runs the self-update command on a background thread once
 * shown and streams its progress into the status line. The _applying flag blocks closing until the
 * command returns. Exit code 0 shuts the app down; any other code shows an error and a close
 * button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TelleLor.Desktop.Services;

namespace TelleLor.Desktop.Views;

internal sealed class UpdateWindow : Window
{
    /// <summary>
    /// Starts true so the window cannot close before or during the update.
    /// </summary>
    private bool _applying = true;

    public UpdateWindow(string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        Title = "Actualizando Spars";
        Width = 470;
        Height = 230;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Avalonia.Media.Brush.Parse("#151D1E");

        var status = new TextBlock
        {
            Text = "Preparando la actualización…",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
        };
        var bar = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 8,
        };
        var close = new Button
        {
            Content = "Cerrar",
            IsVisible = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        // Exits with code 1 so the process reports failure.
        close.Click += (_, _) => desktop.Shutdown(1);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(26),
            Spacing = 15,
            Children =
            {
                new TextBlock { Text = "Actualizando Spars", FontSize = 21, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                status,
                bar,
                new TextBlock
                {
                    Text = "Tus cuentas y ajustes se conservan.",
                    FontSize = 11,
                },
                close,
            },
        };

        Closing += (_, cancel) => cancel.Cancel = _applying;
        Opened += async (_, _) =>
        {
            // Status text is always set on the UI thread, whichever thread reports progress.
            var progress = new Progress<string>(text => Avalonia.Threading.Dispatcher.UIThread.Post(() => status.Text = text));
            // Task.Run keeps the command off the UI thread. The await resumes on the UI thread,
            // where the controls below are changed.
            var code = await System.Threading.Tasks.Task.Run(() => SelfUpdateApplyCommand.RunAsync(args, progress));
            // Cleared before either branch so closes are no longer cancelled.
            _applying = false;
            if (code == 0)
            {
                desktop.Shutdown();
            }
            else
            {
                status.Text = "No se pudo completar la actualización. Revisa el launcher o utiliza el Setup más reciente.";
                bar.IsVisible = false;
                close.IsVisible = true;
            }
        };
    }
}

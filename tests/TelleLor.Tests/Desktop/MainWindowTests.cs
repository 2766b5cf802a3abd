using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleLor.Desktop.Services;
using TelleLor.Desktop.ViewModels;
using TelleLor.Desktop.Views;
using TelleLor.Domain.Settings;

[assembly: AvaloniaTestApplication(typeof(TelleLor.Tests.Desktop.HeadlessApp))]

namespace TelleLor.Tests.Desktop;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TelleLor.Desktop.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public sealed class MainWindowTests
{
    private static async Task<(MainWindow Window, MainViewModel Model, LauncherServices Services)> OpenAsync(string data)
    {
        var services = LauncherServices.Create(data);
        var model = new MainViewModel(services);
        var window = new MainWindow { DataContext = model };
        window.Show();
        await model.InitializeAsync();
        return (window, model, services);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var attempt = 0; !condition() && attempt < 300; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task The_window_opens_with_four_sections_and_shows_the_chosen_one()
    {
        var (window, model, services) = await OpenAsync(Directory.CreateTempSubdirectory("tellelor-window-").FullName);
        using var _ = services;

        var navigation = window.FindControl<ListBox>("SideNavList")!;
        Assert.Equal(["Jugar", "Noticias", "Instancias", "Consola"], model.Sections.Select(section => section.Label));
        navigation.SelectedIndex = 2;

        Assert.IsType<InstancesLauncherView>(model.SelectedLauncherView);
        Assert.True(model.SelectedLauncherView.IsActive);
        Assert.False(model.Sections[0].View.IsActive);
    }

    [AvaloniaFact]
    public async Task An_offline_account_added_through_the_window_becomes_active()
    {
        var (window, model, services) = await OpenAsync(Directory.CreateTempSubdirectory("tellelor-window-").FullName);
        using var _ = services;

        var name = window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Watermark is string text && text.StartsWith("Nombre de jugador"));
        name.Text = "Alex";
        window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "+ Agregar"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await WaitUntil(() => model.ActiveAccountName == "Alex");
        Assert.Equal("Alex", Assert.Single(model.Accounts).Username);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "Alex");
    }

    [AvaloniaFact]
    public async Task A_failed_launch_fills_the_console_and_the_result_text()
    {
        var data = Stubs.SeededDataDirectory();
        using (var setup = LauncherServices.Create(data))
        {
            await setup.Settings.SaveAsync(new LauncherSettings { JavaPath = Stubs.Java8, SendDiagnostics = false });
            await setup.AccountManager.InitializeAsync();
            await setup.AccountManager.AddOfflineAsync("Crash");
        }
        var (_, model, services) = await OpenAsync(data);
        using var _ = services;

        await model.LaunchVerificationCommand.ExecuteAsync(null);

        Assert.Contains(model.ConsoleLines, line => line.Line == "[stderr] java.lang.OutOfMemoryError: Java heap space");
        Assert.Equal("Minecraft se quedó sin RAM. Ajustes → Memoria → aumenta 512 MB.", model.Error);
        Assert.False(model.LastReady);
        Assert.Contains("java.lang.OutOfMemoryError: Java heap space", model.FailedRunLines);
        Assert.EndsWith("código 1", model.LastLaunchSummary);
    }
}

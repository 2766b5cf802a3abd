/*
 * Turns the main window's button and navigation events into calls on the MainViewModel held in
 * DataContext, and each handler does nothing when DataContext is not one. The account sheet is
 * driven by two flags, IsAddingAccount and IsAddingPremiumAccount, which the handlers set together
 * to close it, return to its first page or leave it. Work that needs the window itself is done
 * here, and its result is handed to the model: the native handle, the clipboard and the file
 * picker.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TelleLor.Desktop.ViewModels;

namespace TelleLor.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnMinimizeWindow(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();

    // The section itself is bound; an open account sheet closes so the chosen view is seen.
    private void OnSideNavSelectionChanged(object? sender, SelectionChangedEventArgs e) => OnCancelAccountSheet(sender, e);

    private void OnChangeTwoFactor(object? sender, RoutedEventArgs e)
    {
        // Two-factor settings have no source in the project; the button stays hidden.
    }

    private async void OnLogout(object? sender, RoutedEventArgs e)
    {
        // The IsBusy check keeps a logout from starting while another model operation is still
        // running.
        if (DataContext is MainViewModel model && !model.IsBusy)
        {
            await model.LogoutAsync();
        }
    }

    private async void OnAddPremiumAccount(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel model)
        {
            // Unlike the other sign-in handler there is no IsBusy check here, and the command
            // receives null as its parameter.
            await model.SignInPremiumCommand.ExecuteAsync(null);
        }
    }

    private async void OnAddOfflineAccount(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel model)
        {
            await model.AddOfflineAccountAsync();
        }
    }

    private void OnCancelAccountSheet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel model)
        {
            // Both flags are cleared so that neither the main page nor the premium page of the
            // sheet stays open.
            model.IsAddingAccount = false;
            model.IsAddingPremiumAccount = false;
        }
    }

    private void OnBackToMainSheet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel model)
        {
            // Clearing the premium flag while setting the main one steps back from the premium
            // page to the choice of account type.
            model.IsAddingPremiumAccount = false;
            model.IsAddingAccount = true;
        }
    }

    private void OnOpenSettingsFromAccountSheet(object? sender, RoutedEventArgs e)
    {
        // The launch profiles and the OptiFine import live in Instancias.
        if (DataContext is MainViewModel model)
        {
            model.IsAddingAccount = false;
            // The section is picked by position, so reordering Sections changes where this lands,
            // and fewer than three entries would throw.
            model.SelectedSection = model.Sections[2];
        }
    }

    private async void SignInWindows_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || viewModel.IsBusy)
        {
            return;
        }

        // When the window has no platform handle, IntPtr.Zero is passed instead.
        await viewModel.SignInWindowsAsync(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
    }

    private async void CopyPremiumCode_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.HasPremiumCode || Clipboard is null)
        {
            return;
        }

        try
        {
            await Clipboard.SetTextAsync(model.PremiumUserCode);
        }
        catch
        {
            // A clipboard failure becomes a status message rather than an unhandled exception in
            // this async void handler.
            model.PremiumStatus = "Selecciona el código y cópialo manualmente.";
        }
    }

    private async void ImportOptiFine_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || model.IsBusy)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "OptiFine 1.8.9 HD U M5 original",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Java archive")
                {
                    Patterns = ["*.jar"],
                },
            },
        });

        // A cancelled picker gives an empty list, and a file without a local path gives null, so
        // in both cases nothing is imported.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            await model.ImportOptiFineAsync(path);
        }
    }
}

/*
 * Section view models that show slices of MainViewModel's state under the same property names.
 * Each subclass's getters read straight from Main, and the few setters write back to it, so a
 * section holds almost no state of its own. The base class re-raises every PropertyChanged from
 * Main on the section itself, so a binding on a section re-reads its value whenever Main reports
 * the change. The news, server-player and console-command members return fixed empty values or
 * null, so nothing they show ever changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelleLor.Desktop.ViewModels;

/// <summary>
/// Vista de una sección. The views show the main view model's state under the same names, so each
/// change of it is passed on.
/// </summary>
public abstract partial class LauncherView : ObservableObject
{
    protected LauncherView(MainViewModel main)
    {
        Main = main;
        // The same event args are raised again, so Main.Status changing raises Status here. A name
        // this section lacks reaches no binding, and a null or empty name passes through as a
        // refresh of every property.
        main.PropertyChanged += (_, change) => OnPropertyChanged(change);
    }

    protected MainViewModel Main { get; }

    /// <summary>
    /// This flag is the section's own state and is not forwarded from Main, so changing it notifies
    /// only bindings on this section.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;
}

public sealed class LaunchLauncherView(MainViewModel main) : LauncherView(main)
{
    /// <summary>
    /// Getters read Main each time they are called and cache nothing, so the value is current when
    /// a forwarded change makes a binding read it again.
    /// </summary>
    public string Status => Main.Status;
    public string LaunchStateSummary => Main.LaunchStateSummary;
    public SelectedAccountSessionItem SelectedAccountSession => Main.SelectedAccountSession;
    public ICommand OpenSystemSettingsViewCommand => Main.OpenSystemSettingsViewCommand;
    public bool IsIdle => Main.IsIdle;
    public bool IsBusy => Main.IsBusy;
    public OperationProgressItem OperationProgress => Main.OperationProgress;
    public bool LastReady => Main.LastReady;
    public string Error => Main.Error;
    public string ActiveAccountName => Main.ActiveAccountName;
    public string SelectedProfileMonogram => Main.SelectedProfileMonogram;
    public string SelectedProfileName => Main.SelectedProfileName;
    public string SelectedProfileMode => Main.SelectedProfileMode;
    public string SelectedProfileMinecraftVersion => Main.SelectedProfileMinecraftVersion;
    public string LastLaunchSummary => Main.LastLaunchSummary;
    public IImage? ProfileIconImage => Main.ProfileIconImage;
    public double SelectedProfileMaximumRunSeconds => Main.SelectedProfileMaximumRunSeconds;
    public double SelectedProfileLastDurationSeconds => Main.SelectedProfileLastDurationSeconds;
    public string SelectedProfilePlaytimeSummary => Main.SelectedProfilePlaytimeSummary;
    public ObservableCollection<string> FailedRunLines => Main.FailedRunLines;
    public ObservableCollection<CosmeticListItem> Cosmetics => Main.Cosmetics;

    /// <summary>
    /// Writing goes to Main; if Main raises the change, the forwarding handler raises
    /// SelectedCosmetic here too, so no notification is needed in this setter.
    /// </summary>
    public CosmeticListItem? SelectedCosmetic
    {
        get => Main.SelectedCosmetic;
        set => Main.SelectedCosmetic = value;
    }
}

/// <summary>
/// Noticias: the project has no news source, so every member is empty and no command runs.
/// </summary>
public sealed class NewsLauncherView(MainViewModel main) : LauncherView(main)
{
    /// <summary>
    /// These are constants, so a forwarded change from Main makes bindings read the same null or
    /// empty value again.
    /// </summary>
    public ICommand? CargarCommand => null;
    public ICommand? NotificationsCommand => null;
    public ICommand? MarkReadCommand => null;
    public ICommand? OlderCommand => null;
    public ICommand? CenterCommand => null;
    public ICommand? OpenPrimaryCommand => null;
    public ICommand? NextCardCommand => null;
    public ICommand? PreviousCardCommand => null;
    public string MarkReadLabel => string.Empty;
    public string CardCountSummary => string.Empty;
    public IReadOnlyList<object> Items => [];
}

/// <summary>
/// Instancias: the three launch profiles. Server players have no source, so that list stays empty.
/// </summary>
public sealed class InstancesLauncherView(MainViewModel main) : LauncherView(main)
{
    public IReadOnlyList<GameLaunchProfileItem> Profiles => Main.Profiles;

    /// <summary>
    /// Reads and writes go through Main, so every section bound to the selected profile sees one
    /// shared selection.
    /// </summary>
    public GameLaunchProfileItem SelectedProfile
    {
        get => Main.SelectedProfile;
        set => Main.SelectedProfile = value;
    }

    public bool HasActiveConsolePlayers => false;
    public string PlayerCountSummary => string.Empty;
    public IReadOnlyList<ConsolePlayerAvatarItem> ActiveConsolePlayers => [];
}

/// <summary>
/// Consola: the game's output. Console commands have no source, so nothing is sent.
/// </summary>
public sealed partial class ConsoleLauncherView(MainViewModel main) : LauncherView(main)
{
    public ObservableCollection<ConsoleLineItem> Lines => Main.ConsoleLines;
    public IReadOnlyList<string> ActiveConsoles => [];
    public ICommand? SendCommand => null;

    /// <summary>
    /// These three properties live only on this section and are never copied to Main; typed command
    /// text stays here because SendCommand is null.
    /// </summary>
    [ObservableProperty]
    private string? _selectedConsole;

    [ObservableProperty]
    private string _commandText = string.Empty;

    [ObservableProperty]
    private bool _colorsEnabled;
}

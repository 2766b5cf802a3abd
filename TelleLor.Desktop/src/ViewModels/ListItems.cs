using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelleLor.Application.Abstractions;

namespace TelleLor.Desktop.ViewModels;

/// <summary>
/// Perfil de lanzamiento, with the figures of this session's runs.
/// </summary>
public sealed partial class GameLaunchProfileItem(string name, string mode, string monogram, MinecraftClientVariant variant, string nativeArguments)
    : ObservableObject
{
    public string Name { get; } = name;

    public string Mode { get; } = mode;

    public string Monogram { get; } = monogram;

    public MinecraftClientVariant Variant { get; } = variant;

    public string NativeArguments { get; } = nativeArguments;

    public IImage? ProfileIconImage => null;

    [ObservableProperty]
    private int _runs;

    [ObservableProperty]
    private double _lastDurationSeconds;

    [ObservableProperty]
    private double _maximumRunSeconds;

    [ObservableProperty]
    private double _totalSeconds;

    public void RecordRun(double seconds)
    {
        Runs++;
        LastDurationSeconds = seconds;
        MaximumRunSeconds = Math.Max(MaximumRunSeconds, seconds);
        TotalSeconds += seconds;
    }
}

public sealed record ConsoleLineItem(string Line);

public sealed record ConsolePlayerAvatarItem(IImage? AvatarImage);

public sealed record AntiPiracyGateStepItem(string Label);

/// <summary>
/// Avance de la operación en curso, 0 to 100.
/// </summary>
public sealed record OperationProgressItem(double Percent, string Detail);

/// <summary>
/// La cuenta activa tal como la muestra la ventana, with the state of a Microsoft sign-in in
/// progress: the device code and the verification steps reached so far.
/// </summary>
public sealed record SelectedAccountSessionItem(AccountListItem? Account)
{
    // The service reports three steps: connecting, choosing the account, checking the licence.
    public static readonly string[] GateStepLabels = ["Microsoft", "Cuenta", "Licencia"];

    public bool HasSelectedRealAccount => Account is not null;

    public IImage? AvatarImage => null;

    public string ActiveMode => Account?.TypeLabel ?? "Sin cuenta";

    public string CurrentStateLabel => Account?.Badge ?? "SIN CUENTA";

    public string RefreshStatusDetail => Account?.SessionDescription ?? "Agrega una cuenta Offline o Microsoft para jugar.";

    public string LastRefreshSummary { get; init; } = string.Empty;

    public string LastDeviceCode { get; set; } = string.Empty;

    public IReadOnlyList<AntiPiracyGateStepItem> AntiPiracyGateSteps { get; init; } = [];

    public string AntiPiracyGateStepLabel { get; init; } = string.Empty;

    public bool AntiPiracyGateVisible => AntiPiracyGateSteps.Count > 0;

    public double AntiPiracyGateProgressPercent => 100.0 * AntiPiracyGateSteps.Count / GateStepLabels.Length;
}

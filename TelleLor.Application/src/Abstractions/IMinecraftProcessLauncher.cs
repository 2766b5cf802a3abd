namespace TelleLor.Application.Abstractions;

/// <summary>
/// Inicia el juego, uno a la vez: a reservation holds the single slot from preparation until the
/// game ends or the reservation is disposed unused.
/// </summary>
public interface IMinecraftProcessLauncher
{
    event EventHandler<MinecraftOutputEventArgs>? OutputReceived;

    Task<IMinecraftLaunchReservation> ReserveLaunchAsync(CancellationToken cancellationToken = default);
}

public interface IMinecraftLaunchReservation : IDisposable
{
    Task<RunningGame> LaunchAsync(MinecraftLaunchPlan plan, CancellationToken cancellationToken = default);
}

/// <summary>
/// Una línea de salida del juego; IsError marks stderr.
/// </summary>
public sealed class MinecraftOutputEventArgs(string message, bool isError) : EventArgs
{
    public string Message { get; } = message;

    public bool IsError { get; } = isError;
}

/// <summary>
/// Partida en curso. ExitCode completes with the process's own code.
/// </summary>
public sealed class RunningGame(int processId, Task<int> exitCode, Action stop)
{
    public int ProcessId { get; } = processId;

    public Task<int> ExitCode { get; } = exitCode;

    public void Stop() => stop();
}

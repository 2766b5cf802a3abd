using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;

namespace TelleLor.Application.Abstractions;

/// <summary>
/// Crea la sesión de juego de un tipo de cuenta.
/// </summary>
public interface IGameSessionFactory
{
    AccountKind SupportedKind { get; }

    Task<GameSession> CreateAsync(LauncherAccount account, CancellationToken cancellationToken = default);
}

public interface IGameSessionResolver
{
    Task<GameSession> ResolveAsync(LauncherAccount account, CancellationToken cancellationToken = default);
}

/// <summary>
/// Paso previo al lanzamiento que necesita la sesión ya creada.
/// </summary>
public interface ILaunchPreparationTask
{
    Task PrepareAsync(
        GameSession session,
        IProgress<Domain.Launching.LaunchProgress>? progress,
        CancellationToken cancellationToken);
}

/*
 * Chooses a session factory by account kind and checks that the session it creates has the same
 * kind. The constructor rejects configurations with more than one factory per kind, and resolution
 * throws for kinds that have no factory.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;

namespace TelleLor.Application.Sessions;

public sealed class GameSessionResolver : IGameSessionResolver
{
    private readonly IReadOnlyDictionary<AccountKind, IGameSessionFactory> _factories;

    public GameSessionResolver(IEnumerable<IGameSessionFactory> factories)
    {
        var configuredFactories = factories.ToArray();
        // Duplicate kinds are rejected up front with an ArgumentException that names the factories
        // parameter.
        if (configuredFactories.GroupBy(factory => factory.SupportedKind).Any(group => group.Count() > 1))
            throw new ArgumentException("Hay más de una fábrica para el mismo tipo de cuenta.", nameof(factories));
        _factories = configuredFactories.ToDictionary(factory => factory.SupportedKind);
    }

    public async Task<GameSession> ResolveAsync(LauncherAccount account, CancellationToken cancellationToken = default)
    {
        if (!_factories.TryGetValue(account.Kind, out var factory))
            throw new InvalidOperationException($"El inicio de sesión {account.Kind} no está habilitado.");

        var session = await factory.CreateAsync(account, cancellationToken);
        // Guards against a factory returning a session built for a different kind of account.
        if (session.Account.Kind != account.Kind)
            throw new InvalidOperationException("La fábrica devolvió una sesión de un tipo diferente a la cuenta.");
        return session;
    }
}

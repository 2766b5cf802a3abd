using TelleLor.Domain.Accounts;

namespace TelleLor.Application.Abstractions;

/// <summary>
/// Almacén de cuentas y de cuál está activa.
/// </summary>
public interface IAccountRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LauncherAccount>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<LauncherAccount?> GetActiveAsync(CancellationToken cancellationToken = default);

    Task<LauncherAccount?> GetByIdAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task AddAsync(LauncherAccount account, CancellationToken cancellationToken = default);

    Task SetActiveAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task UpdateOfflineAsync(OfflineAccount account, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a premium account by its Microsoft identity: an identity already stored keeps its
    /// local id, and the stored account is returned.
    /// </summary>
    Task<PremiumAccount> UpsertPremiumAsync(PremiumAccount account, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default);
}

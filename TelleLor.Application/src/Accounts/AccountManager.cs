/*
 * Manages launcher accounts by delegating storage to an account repository and, for premium
 * accounts, to an optional Microsoft sign-in service. Adding an offline account or completing a
 * premium sign-in also makes that account active. Rename, select and delete first load the account
 * by id to check that it exists and what kind it is. Premium sign-in saves the verified account
 * without honouring caller cancellation, and signs it out again if saving fails for an identity
 * that was not stored before.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Accounts;

namespace TelleLor.Application.Accounts;

public sealed class AccountManager
{
    private readonly IAccountRepository _repository;
    /// <summary>
    /// Optional; when null, premium sign-in and deleting a premium account both throw
    /// InvalidOperationException, while offline operations still work.
    /// </summary>
    private readonly IPremiumAuthenticationService? _premium;

    public AccountManager(IAccountRepository repository, IPremiumAuthenticationService? premium = null)
    {
        _repository = repository;
        _premium = premium;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default) =>
        await _repository.InitializeAsync(cancellationToken);

    public Task<IReadOnlyList<LauncherAccount>> GetAllAsync(CancellationToken cancellationToken = default) =>
        _repository.GetAllAsync(cancellationToken);

    public Task<LauncherAccount?> GetActiveAsync(CancellationToken cancellationToken = default) =>
        _repository.GetActiveAsync(cancellationToken);

    /// <summary>
    /// The new account is made active right after it is stored; if SetActiveAsync throws, the
    /// account stays stored but is not active.
    /// </summary>
    public async Task<OfflineAccount> AddOfflineAsync(string username, CancellationToken cancellationToken = default)
    {
        var account = OfflineAccount.Create(username);
        await _repository.AddAsync(account, cancellationToken);
        await _repository.SetActiveAsync(account.Id, cancellationToken);
        return account;
    }

    /// <summary>
    /// Only offline accounts can be renamed, and a missing id throws. Restore keeps the same id, so
    /// the stored record is updated in place rather than added as a new account.
    /// </summary>
    public async Task<OfflineAccount> RenameOfflineAsync(Guid accountId, string username, CancellationToken cancellationToken = default)
    {
        var existing = await _repository.GetByIdAsync(accountId, cancellationToken)
            ?? throw new InvalidOperationException("La cuenta ya no existe.");
        if (existing is not OfflineAccount)
            throw new InvalidOperationException("Una cuenta premium no se puede convertir ni editar como offline.");
        var renamed = OfflineAccount.Restore(accountId, username);
        await _repository.UpdateOfflineAsync(renamed, cancellationToken);
        return renamed;
    }

    public async Task<PremiumAccount> SignInPremiumAsync(
        IProgress<PremiumSignInProgress>? progress = null,
        CancellationToken cancellationToken = default,
        PremiumSignInOptions? options = null)
    {
        if (_premium is null)
            throw new InvalidOperationException("El inicio Microsoft no está disponible.");
        // Premium identities are collected before sign-in so the failure path can tell whether the
        // verified identity is new. The comparison is ordinal, so ids that differ only in case
        // count as distinct.
        var existingAccounts = await _repository.GetAllAsync(cancellationToken);
        var knownIdentities = existingAccounts.OfType<PremiumAccount>().Select(account => account.MicrosoftAccountId)
            .ToHashSet(StringComparer.Ordinal);
        var verified = await _premium.SignInAsync(progress, cancellationToken, options);
        PremiumAccount saved;
        try
        {
            // Do not allow the broader operation to cancel this local persistence step.
            saved = await _repository.UpsertPremiumAsync(verified, CancellationToken.None);
        }
        catch
        {
            // Only identities absent before this call are signed out, so a failed save for an
            // already stored premium account does not revoke its credentials. The original
            // exception is rethrown in both cases.
            if (!knownIdentities.Contains(verified.MicrosoftAccountId))
                await _premium.SignOutAsync(verified, CancellationToken.None);
            throw;
        }
        // Like the save step, this ignores cancellation, so an account that was saved also becomes
        // active even if cancellation is requested after sign-in.
        await _repository.SetActiveAsync(saved.Id, CancellationToken.None);
        return saved;
    }

    public async Task SelectAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        if (await _repository.GetByIdAsync(accountId, cancellationToken) is null)
            throw new InvalidOperationException("No se puede seleccionar una cuenta inexistente.");
        await _repository.SetActiveAsync(accountId, cancellationToken);
    }

    /// <summary>
    /// Deleting an unknown id does nothing. For premium accounts, sign-out runs before the
    /// repository delete, so if sign-out throws, the account stays stored.
    /// </summary>
    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _repository.GetByIdAsync(accountId, cancellationToken);
        if (account is null)
            return;
        if (account is PremiumAccount premium)
        {
            if (_premium is null)
                throw new InvalidOperationException("No se pueden borrar las credenciales Microsoft en esta versión.");
            await _premium.SignOutAsync(premium, cancellationToken);
        }
        await _repository.DeleteAsync(accountId, cancellationToken);
    }
}

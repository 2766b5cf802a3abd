using Microsoft.Data.Sqlite;
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Accounts;

namespace TelleLor.Infrastructure.Accounts;

/// <summary>
/// Cuentas guardadas en accounts.db. Only names and identifiers are stored; Microsoft tokens stay
/// in the protected MSAL cache.
/// </summary>
public sealed class SqliteAccountRepository(string databaseFile) : IAccountRepository
{
    private const string SelectAccounts = "SELECT id, kind, username, minecraft_uuid, microsoft_account_id FROM accounts";

    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        await ExecuteAsync(
            """
            CREATE TABLE IF NOT EXISTS accounts (
                id TEXT PRIMARY KEY,
                kind TEXT NOT NULL,
                username TEXT NOT NULL,
                minecraft_uuid TEXT NULL,
                microsoft_account_id TEXT NULL UNIQUE,
                is_active INTEGER NOT NULL DEFAULT 0
            )
            """,
            cancellationToken);
    }

    // rowid keeps the order in which accounts were added.
    public Task<IReadOnlyList<LauncherAccount>> GetAllAsync(CancellationToken cancellationToken = default) =>
        QueryAsync(SelectAccounts + " ORDER BY rowid", cancellationToken);

    public async Task<LauncherAccount?> GetActiveAsync(CancellationToken cancellationToken = default) =>
        (await QueryAsync(SelectAccounts + " WHERE is_active = 1", cancellationToken))
        .FirstOrDefault();

    public async Task<LauncherAccount?> GetByIdAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        (await QueryAsync(SelectAccounts + " WHERE id = $id", cancellationToken,
            ("$id", accountId.ToString()))).FirstOrDefault();

    public Task AddAsync(LauncherAccount account, CancellationToken cancellationToken = default)
    {
        var premium = account as PremiumAccount;
        return ExecuteAsync(
            "INSERT INTO accounts (id, kind, username, minecraft_uuid, microsoft_account_id) VALUES ($id, $kind, $username, $uuid, $microsoft)",
            cancellationToken,
            ("$id", account.Id.ToString()),
            ("$kind", account.Kind.ToString()),
            ("$username", account.Username.Value),
            ("$uuid", premium?.MinecraftUuid),
            ("$microsoft", premium?.MicrosoftAccountId));
    }

    // One statement, so exactly one account stays active even if two windows select at once.
    public Task SetActiveAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("UPDATE accounts SET is_active = (id = $id)", cancellationToken, ("$id", accountId.ToString()));

    public Task UpdateOfflineAsync(OfflineAccount account, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE accounts SET username = $username WHERE id = $id AND kind = $kind",
            cancellationToken,
            ("$username", account.Username.Value),
            ("$id", account.Id.ToString()),
            ("$kind", AccountKind.Offline.ToString()));

    public async Task<PremiumAccount> UpsertPremiumAsync(PremiumAccount account, CancellationToken cancellationToken = default)
    {
        var existing = (await QueryAsync(
                SelectAccounts + " WHERE microsoft_account_id = $microsoft",
                cancellationToken,
                ("$microsoft", account.MicrosoftAccountId)))
            .FirstOrDefault();
        if (existing is null)
        {
            await AddAsync(account, cancellationToken);
            return account;
        }

        // A known Microsoft identity keeps its local id; name and profile come from the new sign-in.
        var refreshed = PremiumAccount.Restore(existing.Id, account.Username.Value, account.MinecraftUuid, account.MicrosoftAccountId);
        await ExecuteAsync(
            "UPDATE accounts SET username = $username, minecraft_uuid = $uuid WHERE id = $id",
            cancellationToken,
            ("$username", refreshed.Username.Value),
            ("$uuid", refreshed.MinecraftUuid),
            ("$id", refreshed.Id.ToString()));
        return refreshed;
    }

    public Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM accounts WHERE id = $id", cancellationToken, ("$id", accountId.ToString()));

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task<IReadOnlyList<LauncherAccount>> QueryAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var accounts = new List<LauncherAccount>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var id = Guid.Parse(reader.GetString(0));
            accounts.Add(reader.GetString(1) == AccountKind.Premium.ToString()
                ? PremiumAccount.Restore(id, reader.GetString(2), reader.GetString(3), reader.GetString(4))
                : OfflineAccount.Restore(id, reader.GetString(2)));
        }
        return accounts;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }
}

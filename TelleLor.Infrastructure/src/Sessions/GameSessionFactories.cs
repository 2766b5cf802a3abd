using System.Security.Cryptography;
using System.Text;
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;

namespace TelleLor.Infrastructure.Sessions;

/// <summary>
/// Sesión offline: the UUID is the name-based one ("OfflinePlayer:" + name, version 3) that offline
/// servers compute for the same player, and there is no real token.
/// </summary>
public sealed class OfflineGameSessionFactory : IGameSessionFactory
{
    public AccountKind SupportedKind => AccountKind.Offline;

    public Task<GameSession> CreateAsync(LauncherAccount account, CancellationToken cancellationToken = default)
    {
        var name = account.Username.Value;
        return Task.FromResult(new GameSession(account, name, OfflineUuid(name), "0", "legacy"));
    }

    internal static string OfflineUuid(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }
}

/// <summary>
/// Sesión premium, renewed through Microsoft on every launch.
/// </summary>
public sealed class PremiumGameSessionFactory(IPremiumAuthenticationService premium) : IGameSessionFactory
{
    public AccountKind SupportedKind => AccountKind.Premium;

    public async Task<GameSession> CreateAsync(LauncherAccount account, CancellationToken cancellationToken = default) =>
        await premium.RestoreSessionAsync((PremiumAccount)account, cancellationToken);
}

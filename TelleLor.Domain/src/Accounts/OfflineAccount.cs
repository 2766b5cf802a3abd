namespace TelleLor.Domain.Accounts;

/// <summary>
/// Cuenta local sin credenciales, para servidores offline.
/// </summary>
public sealed record OfflineAccount : LauncherAccount
{
    private OfflineAccount(Guid id, MinecraftUsername username)
        : base(id, username, AccountKind.Offline)
    {
    }

    public static OfflineAccount Create(string username) =>
        new(Guid.NewGuid(), MinecraftUsername.Create(username));

    /// <summary>
    /// Keeps the persisted id but checks the name again, as Create does.
    /// </summary>
    public static OfflineAccount Restore(Guid id, string username) =>
        new(id, MinecraftUsername.Create(username));
}

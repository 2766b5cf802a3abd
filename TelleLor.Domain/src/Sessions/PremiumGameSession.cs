using TelleLor.Domain.Accounts;

namespace TelleLor.Domain.Sessions;

/// <summary>
/// Sesión renovada de una cuenta Microsoft; name and UUID come from the refreshed account.
/// </summary>
public sealed record PremiumGameSession : GameSession
{
    public PremiumGameSession(PremiumAccount account, string accessToken)
        : base(account, account.Username.Value, account.MinecraftUuid, accessToken, "msa")
    {
    }
}

/*
 * Wraps a launcher account for list display: every label is recomputed on each read from the
 * account's subtype, OfflineAccount or PremiumAccount.
 */
using System;
using TelleLor.Domain.Accounts;

namespace TelleLor.Desktop.ViewModels;

public sealed class AccountListItem
{
    public AccountListItem(LauncherAccount account)
    {
        Account = account;
    }

    public LauncherAccount Account { get; }

    public Guid Id => Account.Id;

    public string Username => Account.Username.Value;

    /// <summary>
    /// An account of neither subtype reads as not offline, so TypeLabel, SecurityLabel and
    /// SessionDescription take their second branch while Badge shows "OFFLINE".
    /// </summary>
    public bool IsOffline => Account is OfflineAccount;

    public bool IsPremium => Account is PremiumAccount;

    public string Badge => IsPremium ? "PREMIUM" : "OFFLINE";

    public string TypeLabel => IsOffline ? "Offline / No premium" : "Premium / Microsoft";

    /// <summary>
    /// A null or empty username gives "?"; "steve" gives "S".
    /// </summary>
    public string Initial =>
        string.IsNullOrEmpty(Username)
            ? "?"
            : Username[..1].ToUpperInvariant();

    public string SecurityLabel => IsOffline
        ? "Perfil guardado localmente"
        : "Microsoft · Minecraft Java";

    public string SessionDescription => IsOffline
        ? "Perfil local para servidores offline."
        : "Sesión guardada; renovación automática al jugar.";
}

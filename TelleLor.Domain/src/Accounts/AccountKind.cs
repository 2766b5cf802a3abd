namespace TelleLor.Domain.Accounts;

/// <summary>
/// Clase de cuenta soportada por el cliente.
/// </summary>
public enum AccountKind
{
    Offline,
    /// <summary>
    /// PremiumAccount always passes Premium to its base constructor.
    /// </summary>
    Premium
}

using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;

namespace TelleLor.Application.Abstractions;

/// <summary>
/// Inicio de sesión Microsoft y renovación de la sesión de Minecraft Java.
/// </summary>
public interface IPremiumAuthenticationService
{
    Task<PremiumAccount> SignInAsync(
        IProgress<PremiumSignInProgress>? progress = null,
        CancellationToken cancellationToken = default,
        PremiumSignInOptions? options = null);

    Task<PremiumGameSession> RestoreSessionAsync(PremiumAccount account, CancellationToken cancellationToken = default);

    Task SignOutAsync(PremiumAccount account, CancellationToken cancellationToken = default);
}

/// <summary>
/// Mensaje del inicio de sesión; the code fields are set only while a device code waits.
/// </summary>
public sealed record PremiumSignInProgress(
    string Message,
    string? UserCode = null,
    Uri? VerificationUri = null,
    DateTimeOffset? ExpiresOn = null);

public sealed record PremiumSignInOptions(
    PremiumSignInMethod Method = PremiumSignInMethod.DeviceCode,
    nint ParentWindowHandle = 0);

public enum PremiumSignInMethod
{
    DeviceCode,
    WindowsAccount
}

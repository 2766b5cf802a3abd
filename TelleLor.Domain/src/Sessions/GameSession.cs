using TelleLor.Domain.Accounts;

namespace TelleLor.Domain.Sessions;

/// <summary>
/// Identidad con la que se inicia el juego: nombre, UUID, token y tipo de usuario.
/// </summary>
public record GameSession(LauncherAccount Account, string PlayerName, string Uuid, string AccessToken, string UserType);

namespace TelleLor.Infrastructure.Cosmetics;

/// <summary>
/// Cosmético del jugador tal como lo muestra la ventana.
/// </summary>
public sealed record CosmeticSelection(string Id, string Type, string Name, bool Equipped);

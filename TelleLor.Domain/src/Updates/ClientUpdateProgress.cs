namespace TelleLor.Domain.Updates;

/// <summary>
/// Estado visible de una actualización del launcher.
/// </summary>
public sealed record ClientUpdateProgress(ClientUpdateStage Stage, string Message);

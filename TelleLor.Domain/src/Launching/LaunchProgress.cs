namespace TelleLor.Domain.Launching;

/// <summary>
/// Paso del lanzamiento; Progress runs from 0 to 1 and is null when a step has no measure.
/// </summary>
public sealed record LaunchProgress(string Stage, string Message, double? Progress = null);

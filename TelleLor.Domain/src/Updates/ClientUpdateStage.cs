namespace TelleLor.Domain.Updates;

/// <summary>
/// Fases visibles del proceso de actualización del cliente.
/// </summary>
public enum ClientUpdateStage
{
    /// <summary>
    /// Declaration order gives the numeric values 0 to 5; reordering changes them.
    /// </summary>
    Checking,
    Downloading,
    Verifying,
    Installing,
    RollingBack,
    Completed
}

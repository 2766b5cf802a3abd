/*
 * Defines a base exception for launcher failures and two sealed subtypes for failures when
 * starting Minecraft and when updating the client. Each constructor forwards its message and
 * optional inner exception to the base.
 */
namespace TelleLor.Application.Exceptions;

/// <summary>
/// Not sealed, so a single catch of this type also handles both subtypes below.
/// </summary>
public class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }

    public LauncherException(string message, Exception innerException) : base(message, innerException) { }
}

public sealed class MinecraftStartException : LauncherException
{
    public MinecraftStartException(string message) : base(message) { }

    public MinecraftStartException(string message, Exception innerException) : base(message, innerException) { }
}

public sealed class ClientUpdateException : LauncherException
{
    public ClientUpdateException(string message) : base(message) { }

    public ClientUpdateException(string message, Exception innerException) : base(message, innerException) { }
}

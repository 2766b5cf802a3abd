/*
 * Launcher exception with a fixed message, raised when no Java 8 installation is found.
 */
namespace TelleLor.Application.Exceptions;

public sealed class JavaNotFoundException : LauncherException
{
    public JavaNotFoundException()
        : base("No se encontró Java 8. Configura la ruta al ejecutable java de una instalación de 64 bits.")
    {
    }
}

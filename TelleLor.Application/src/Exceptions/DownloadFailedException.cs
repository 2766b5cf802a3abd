/*
 * Wraps a failed download or verification of the named resource, keeping the original exception as
 * its cause.
 */
namespace TelleLor.Application.Exceptions;

public sealed class DownloadFailedException : LauncherException
{
    public DownloadFailedException(string resource, Exception innerException)
        : base($"No se pudo descargar o verificar {resource}. Revisa tu conexión y vuelve a intentarlo.", innerException)
    {
    }
}

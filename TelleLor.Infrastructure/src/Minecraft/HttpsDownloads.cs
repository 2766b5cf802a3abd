/*
 * Sends HTTPS GET requests and follows redirects itself, checking on every hop, the first
 * included, that the URL is HTTPS with no user info. A relative Location is resolved against the
 * current URL. At most six requests are made before throwing. Any non-redirect response, error
 * statuses included, is returned undisposed for the caller to check and dispose.
 */
using System.Net;

namespace TelleLor.Infrastructure.Minecraft;

internal static class HttpsDownloads
{
    internal static async Task<HttpResponseMessage> GetAsync(
        HttpClient client, string url, CancellationToken ct)
    {
        var uri = new Uri(url, UriKind.Absolute);
        for (var redirect = 0; redirect < 6; redirect++)
        {
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidDataException("La descarga debe usar HTTPS.");
            }
            // Returns once headers arrive, so callers can stream large bodies.
            var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is not HttpStatusCode.MovedPermanently and not HttpStatusCode.Redirect
                and not HttpStatusCode.RedirectMethod and not HttpStatusCode.TemporaryRedirect
                and not HttpStatusCode.PermanentRedirect)
            {
                return response;
            }
            var location = response.Headers.Location;
            // Each redirect response is disposed before the next hop, because only the final
            // response goes back to the caller.
            response.Dispose();
            if (location is null)
            {
                throw new InvalidDataException("Redirección de descarga incompleta.");
            }
            uri = new Uri(uri, location);
        }
        throw new InvalidDataException("Demasiadas redirecciones de descarga.");
    }
}

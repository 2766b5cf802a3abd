/*
 * Downloads a URL to a local file so that the destination is only replaced by content that passes
 * the expected size and hash checks. The download is streamed into a uniquely named part file
 * beside the destination, checked by IsValidAsync and then moved over the destination.
 * IsValidAsync also runs first, so a file already present and matching is not downloaded again
 * unless forced.
 */
using System.Security.Cryptography;
using TelleLor.Application.Exceptions;

namespace TelleLor.Infrastructure.Minecraft;

internal sealed class VerifiedDownloader(HttpClient httpClient)
{
    public async Task DownloadAsync(
        string url,
        string destination,
        string? expectedSha1 = null,
        long? expectedSize = null,
        CancellationToken cancellationToken = default,
        bool forceDownload = false,
        Action<long, long?>? progress = null,
        string? expectedSha256 = null)
    {
        // An existing file that already matches the size and hashes ends the call without any
        // network request.
        if (!forceDownload && await IsValidAsync(destination, expectedSha1, expectedSize, cancellationToken, expectedSha256)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The random part makes the temporary name unique, so simultaneous downloads of one
        // destination never share a part file, and FileMode.CreateNew relies on that.
        var temporary = destination + $".{Guid.NewGuid():N}.part";
        try
        {
            using var response = await HttpsDownloads.GetAsync(httpClient, url, cancellationToken);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length that differs from a positive expected size is rejected
            // before any body is read.
            if (expectedSize is > 0 && response.Content.Headers.ContentLength is { } length && length != expectedSize)
                throw new InvalidDataException("Tamaño de descarga inesperado.");
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            long received = 0;
            // Starting at minus one MB makes the first read pass the threshold: after 81920 bytes,
            // 81920 minus -1048576 is 1130496, which is at least 1048576.
            long reported = -1_048_576; // el primer bloque se reporta de inmediato; luego cada 1 MB
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                received += read;
                // Stops as soon as the received bytes pass the expected size, without reading the
                // rest of the stream.
                if (expectedSize is > 0 && received > expectedSize)
                    throw new InvalidDataException("La descarga excede el tamaño esperado.");
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                if (received - reported >= 1_048_576)
                {
                    progress?.Invoke(received, expectedSize ?? response.Content.Headers.ContentLength);
                    reported = received;
                }
            }
            // Reports the final total, which the one-MB threshold may have skipped.
            progress?.Invoke(received, expectedSize ?? response.Content.Headers.ContentLength);
            // Closed before the check, so every byte is on disk and the file can be read and moved.
            await target.DisposeAsync();
            if (!await IsValidAsync(temporary, expectedSha1, expectedSize, cancellationToken, expectedSha256))
                throw new InvalidDataException("El tamaño o hash recibido no coincide con el metadato oficial.");
            // After the move the part file no longer exists, so the delete in finally only clears
            // part files left by a failure.
            File.Move(temporary, destination, overwrite: true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and reaches the caller unwrapped, while every
            // other error is wrapped with the file name.
            throw new DownloadFailedException(Path.GetFileName(destination), exception);
        }
        finally { TryDelete(temporary); }
    }

    /// <summary>
    /// A SHA-256 value takes precedence and SHA-1 is then ignored; a null or zero size skips the
    /// length check, and with no hashes any existing file counts as valid.
    /// </summary>
    public static async Task<bool> IsValidAsync(string path, string? expectedSha1, long? expectedSize, CancellationToken cancellationToken, string? expectedSha256 = null)
    {
        var info = new FileInfo(path);
        if (!info.Exists || expectedSize is > 0 && info.Length != expectedSize) return false;
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            await using var stream = File.OpenRead(path);
            var actual = await SHA256.HashDataAsync(stream, cancellationToken);
            return Convert.ToHexString(actual).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        if (string.IsNullOrWhiteSpace(expectedSha1)) return true;
        await using (var stream = File.OpenRead(path))
        {
            var actual = await SHA1.HashDataAsync(stream, cancellationToken);
            return string.Equals(Convert.ToHexString(actual), expectedSha1, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Cleanup failures are swallowed so they never hide the download's own result or exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

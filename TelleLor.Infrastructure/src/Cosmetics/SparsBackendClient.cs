/*
 * Client for a cosmetics backend that creates development sessions, fetches sync data, changes
 * equipped items and posts diagnostics reports. Each call builds its request with Create, which
 * resolves a relative path against the base address and adds the API header and an optional bearer
 * token. SendAsync then sends it with a 3-second limit linked to the caller's token, rejects
 * bodies over 2 MiB and turns non-success statuses into SparsBackendException. Only GetSyncAsync
 * retries, through GetWithRetryAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TelleLor.Cosmetics.Protocol.V1;

namespace TelleLor.Infrastructure.Cosmetics;

public sealed class SparsBackendClient
{
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes. It is checked against the declared Content-Length and again
    /// while streaming, since that header can be absent.
    /// </summary>
    private const int MaximumResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, for both request
    /// bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly Uri _baseAddress;

    public SparsBackendClient(HttpClient httpClient, Uri baseAddress)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(baseAddress);
        // Any absolute https address without user info passes. Plain http passes only when the
        // host is loopback, so an http address on any other host throws.
        if (!baseAddress.IsAbsoluteUri
            || !string.IsNullOrEmpty(baseAddress.UserInfo)
            || (baseAddress.Scheme != Uri.UriSchemeHttps
                && (baseAddress.Scheme != Uri.UriSchemeHttp
                    || !baseAddress.IsLoopback)))
        {
            throw new ArgumentException(
                "El backend Spars requiere HTTPS; HTTP solo se permite en localhost y " +
                "sin credenciales en la URL.",
                nameof(baseAddress));
        }
        _httpClient = httpClient;
        // Paths are resolved with new Uri(base, relative), so a base address without a trailing
        // slash has its last segment replaced rather than extended.
        _baseAddress = baseAddress;
    }

    public async Task<DevSessionDto> CreateDevelopmentSessionAsync(
        Guid installationId,
        string displayName,
        CancellationToken cancellationToken)
    {
        // This request carries no bearer token, unlike sync and equipment calls.
        using var request = Create(
            HttpMethod.Post,
            "api/v1/dev/sessions");
        request.Content = JsonContent.Create(
            new DevSessionRequestDto(installationId, displayName),
            options: JsonOptions);
        return await SendAsync<DevSessionDto>(request, cancellationToken);
    }

    public Task<CosmeticsSyncDto> GetSyncAsync(
        string token,
        CancellationToken cancellationToken) =>
        GetWithRetryAsync<CosmeticsSyncDto>("api/v1/sync", token, cancellationToken);

    public async Task SetEquippedAsync(
        string token,
        string type,
        string cosmeticId,
        CancellationToken cancellationToken)
    {
        using var request = Create(
            HttpMethod.Put,
            $"api/v1/cosmetics/equipped/{Uri.EscapeDataString(type)}",
            token);
        request.Content = JsonContent.Create(
            new EquipmentUpdateDto(cosmeticId),
            options: JsonOptions);
        // The returned list is parsed only to validate the response and is then discarded. A JSON
        // null body still ends in InvalidDataException.
        await SendAsync<IReadOnlyList<EquippedCosmeticDto>>(
            request,
            cancellationToken);
    }

    /// <summary>
    /// Sends a diagnostics report; the caller has already sanitized its lines.
    /// </summary>
    public async Task SendDiagnosticsAsync(
        DiagnosticReportDto report,
        CancellationToken cancellationToken)
    {
        using var request = Create(
            HttpMethod.Post,
            "api/v1/diagnostics");
        request.Content = JsonContent.Create(report, options: JsonOptions);
        // JsonElement accepts any well-formed JSON value, which is ignored. An empty body still
        // fails with JsonException.
        await SendAsync<JsonElement>(request, cancellationToken);
    }

    /// <summary>
    /// A backend that can't be reached or answers badly; callers log it and go on. A cancellation
    /// the caller asked for is not one.
    /// </summary>
    internal static bool IsBackendFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or SparsBackendException or InvalidDataException or JsonException
        || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    private async Task<T> GetWithRetryAsync<T>(
        string path,
        string token,
        CancellationToken cancellationToken)
    {
        // Attempts run 1 to 3. Every failure on attempt 3 escapes because the filter no longer
        // matches.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A fresh request is built each attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                using var request = Create(HttpMethod.Get, path, token);
                return await SendAsync<T>(request, cancellationToken);
            }
            catch (Exception exception)
                when (attempt < 3
                    && (exception is HttpRequestException or TimeoutException
                        or SparsBackendException
                        {
                            // Only transport failures, timeouts and 5xx responses are retried. A
                            // 4xx error or one on the third attempt propagates at once. The 3 s
                            // limit ends a send as a cancellation the caller didn't ask for.
                            StatusCode: >= System.Net.HttpStatusCode.InternalServerError
                        }
                        || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)))
            {
                // Attempt 1 waits 250 ms and attempt 2 waits 500 ms, each plus 0–124 ms of jitter.
                // Cancelling during the wait throws from inside the catch block, which ends the
                // loop.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(
                        Math.Min(1000, 250 * attempt) + Random.Shared.Next(0, 125)),
                    cancellationToken);
            }
        }
    }

    private HttpRequestMessage Create(
        HttpMethod method,
        string relativePath,
        string? token = null)
    {
        var request = new HttpRequestMessage(
            method,
            new Uri(_baseAddress, relativePath));
        request.Headers.TryAddWithoutValidation(
            "X-TelleLor-Api",
            "1");
        if (token is not null)
        {
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        return request;
    }

    private async Task<T> SendAsync<T>(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The same linked token bounds the header wait and every body read, so the 3 seconds cover
        // the whole exchange.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        // Reading headers first lets the size check run before any body is buffered.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token);
        // A missing Content-Length compares as false here, leaving the limit to the streaming
        // check.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException(
                "El backend Spars devolvió una respuesta demasiado grande.");
        }
        if (!response.IsSuccessStatusCode)
        {
            ApiErrorDto? error = null;
            // Parsing the error body is best effort. For example, a 503 with a non-JSON body
            // yields code "http_503". A timeout while reading it is not caught.
            try
            {
                error = await ReadLimitedJsonAsync<ApiErrorDto>(
                    response.Content,
                    timeout.Token);
            }
            catch (Exception exception)
                when (exception is JsonException or InvalidDataException) { }
            throw new SparsBackendException(
                error?.Code ?? $"http_{(int)response.StatusCode}",
                error?.Message
                    ?? $"El backend Spars respondió {(int)response.StatusCode}.",
                response.StatusCode);
        }
        return await ReadLimitedJsonAsync<T>(response.Content, timeout.Token)
            ?? throw new InvalidDataException(
                "El backend Spars devolvió una respuesta vacía.");
    }

    private static async Task<T?> ReadLimitedJsonAsync<T>(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var input = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        // Reads 16 KiB at a time.
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var count = await input.ReadAsync(chunk, cancellationToken);
            if (count == 0) break;
            // The check runs before writing, so the buffer never grows past the limit.
            if (buffer.Length + count > MaximumResponseBytes)
            {
                throw new InvalidDataException(
                    "El backend Spars devolvió una respuesta demasiado grande.");
            }
            buffer.Write(chunk, 0, count);
        }
        // GetBuffer avoids a copy. The span is cut to Length because the underlying array can be
        // longer than the data written.
        return JsonSerializer.Deserialize<T>(
            buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)),
            JsonOptions);
    }
}

/// <summary>
/// Code holds the backend's error code or the http_&lt;status&gt; fallback. GetWithRetryAsync reads
/// StatusCode to retry only statuses of 500 and above.
/// </summary>
public sealed class SparsBackendException(
    string code,
    string message,
    System.Net.HttpStatusCode statusCode) : Exception(message)
{
    public string Code { get; } = code;
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
}

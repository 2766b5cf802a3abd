/*
 * Signs a user in to a Microsoft consumer account through MSAL, by device code or by the Windows
 * account broker. It then trades the Microsoft token through Xbox Live, XSTS and Minecraft
 * services to confirm Java ownership and read the player profile. SignInAsync, RestoreSessionAsync
 * and SignOutAsync each hold a one-permit semaphore for their whole run, so the lazily built MSAL
 * clients and the shared token cache are touched by one operation at a time. Both clients register
 * with one persisted cache helper, and a hashed marker file per account records a broker sign-in
 * so restore and sign-out also consult the broker. MSAL, HTTP, timeout and JSON failures are
 * rethrown as LauncherException with user-facing text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;

namespace TelleLor.Infrastructure.Authentication;

/// <summary>
/// The paths supply the config directory that holds the token cache file and the broker marker
/// files.
/// </summary>
public sealed class MicrosoftPremiumAuthenticationService(Paths.AppPaths paths) : IPremiumAuthenticationService, IDisposable
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    private const string Authority = "https://login.microsoftonline.com/consumers";
    private const string RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";
    private static readonly string[] Scopes = ["XboxLive.signin"];
    /// <summary>
    /// A null naming policy keeps property names exactly as written in the anonymous bodies, so
    /// Xbox requests go out as Properties and RelyingParty while the Minecraft login sends
    /// identityToken.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new() { PropertyNamingPolicy = null };
    private readonly Paths.AppPaths _paths = paths;
    /// <summary>
    /// One permit: the public operations run one at a time, which also makes the unlocked lazy
    /// setup in GetClientAsync and GetBrokerClientAsync safe.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails IsSuccessStatusCode in SendAsync and is
    /// reported through ServiceFailure. The 45-second timeout surfaces as an
    /// OperationCanceledException that callers tell apart from user cancellation.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
    {
        Timeout = TimeSpan.FromSeconds(45), MaxResponseContentBufferSize = 1024 * 1024,
    };
    /// <summary>
    /// Level Off keeps the cache helper's logging silent; the source is closed in Dispose.
    /// </summary>
    private readonly System.Diagnostics.TraceSource _cacheTrace = new("Spars.MicrosoftCache", System.Diagnostics.SourceLevels.Off);
    /// <summary>
    /// Set once by GetClientAsync; _cache is non-null only after this client was built.
    /// </summary>
    private IPublicClientApplication? _client;
    private IPublicClientApplication? _brokerClient;
    private MsalCacheHelper? _cache;

    public async Task<PremiumAccount> SignInAsync(IProgress<PremiumSignInProgress>? progress = null, CancellationToken cancellationToken = default, PremiumSignInOptions? options = null)
    {
        // The wait sits outside try, so a cancelled wait never reaches the finally that releases a
        // permit it did not take.
        await _gate.WaitAsync(cancellationToken);
        AuthenticationResult? result = null;
        HashSet<string>? beforeAccounts = null;
        IPublicClientApplication? client = null;
        // Null options or any other method selects the device-code path.
        var windowsAccount = options is { Method: PremiumSignInMethod.WindowsAccount };
        var completed = false;
        try
        {
            // The broker prompt needs a parent window, so a zero handle is rejected before any
            // client is built.
            if (windowsAccount && options!.ParentWindowHandle == 0) throw new LauncherException("No se pudo identificar la ventana de Spars. Usa Usar navegador / código.");
            client = windowsAccount ? await GetBrokerClientAsync(cancellationToken) : await GetClientAsync(cancellationToken);
            // Snapshot of home account ids already cached, so the finally block can tell whether
            // this call added a new account.
            beforeAccounts = (await client.GetAccountsAsync()).Select(static a => a.HomeAccountId.Identifier).ToHashSet(StringComparer.Ordinal);
            progress?.Report(new PremiumSignInProgress("Conectando con Microsoft…"));
            if (windowsAccount)
            {
                progress?.Report(new PremiumSignInProgress("Selecciona tu cuenta en la ventana de Microsoft. Puedes usar una cuenta ya conectada a Windows."));
                result = await client.AcquireTokenInteractive(Scopes)
                    .WithParentActivityOrWindow(options!.ParentWindowHandle)
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync(cancellationToken);
            }
            else
            {
                // The callback fails if cancelled, checks the verification URL with
                // VerificationUri, then reports the user code, link and expiry to the UI.
                result = await client.AcquireTokenWithDeviceCode(Scopes, code =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var link = VerificationUri(code.VerificationUrl);
                    progress?.Report(new PremiumSignInProgress("Escribe este código en la página de Microsoft y confirma tu cuenta.", code.UserCode, link, code.ExpiresOn));
                    return Task.CompletedTask;
                }).ExecuteAsync(cancellationToken);
            }

            progress?.Report(new PremiumSignInProgress("Verificando tu acceso a Minecraft Java…"));
            // Ownership and profile are checked before returning; any failure here leaves
            // completed false and triggers the rollback below.
            var minecraft = await GetMinecraftIdentityAsync(result.AccessToken, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var account = PremiumAccount.Create(minecraft.Name, minecraft.Uuid, result.Account.HomeAccountId.Identifier);
            if (windowsAccount)
            {
                // Written only for broker sign-ins; its presence later routes
                // RestoreMicrosoftAsync and SignOutAsync to the broker client.
                var marker = BrokerMarker(account.MicrosoftAccountId);
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                await File.WriteAllTextAsync(marker, "Spars Windows account provider\n", cancellationToken);
            }
            completed = true;
            return account;
        }
        catch (MsalException ex) when (windowsAccount && ex.ErrorCode != "authentication_canceled") { throw new LauncherException("El selector de Windows no pudo completar el inicio. Usa Usar navegador / código. Si persiste, revisa el URI de Windows y las cuentas personales en la configuración Microsoft de Spars."); }
        catch (MsalException ex) { throw MicrosoftFailure(ex); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { throw new LauncherException("El selector Microsoft no está disponible en este Windows. Usa Usar navegador / código."); }
        catch (HttpRequestException) { throw new LauncherException("No se pudo conectar con los servicios de Microsoft/Minecraft. Revisa tu conexión y vuelve a intentarlo."); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new LauncherException("La conexión de inicio de sesión agotó el tiempo de espera. Vuelve a intentarlo."); }
        catch (JsonException) { throw new LauncherException("El servicio de autenticación devolvió una respuesta no válida. Vuelve a intentarlo más tarde."); }
        finally
        {
            // Rollback: tokens were obtained but a later step failed, for example no license. The
            // account is removed only if it was not cached before this call, so an earlier saved
            // sign-in survives; removal errors are swallowed so the original exception propagates.
            if (!completed && result is not null && beforeAccounts is not null && !beforeAccounts.Contains(result.Account.HomeAccountId.Identifier))
            {
                try
                {
                    await client!.RemoveAsync(result.Account);
                }
                catch { }
            }
            _gate.Release();
        }
    }

    public async Task<PremiumGameSession> RestoreSessionAsync(PremiumAccount account, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Gets a Microsoft token silently, from the plain cache first and then the broker.
            var result = await RestoreMicrosoftAsync(account.MicrosoftAccountId, cancellationToken);
            // Guards against a token issued for a different account than the one stored.
            if (!string.Equals(result.Account.HomeAccountId.Identifier, account.MicrosoftAccountId, StringComparison.Ordinal)) throw Reconnect();
            var minecraft = await GetMinecraftIdentityAsync(result.AccessToken, cancellationToken);
            // Keeps the stored Id and Microsoft id but refreshes the name; the UUID must still
            // match, or the session is refused below.
            var refreshed = PremiumAccount.Restore(account.Id, minecraft.Name, minecraft.Uuid, account.MicrosoftAccountId);
            if (!string.Equals(refreshed.MinecraftUuid, account.MinecraftUuid, StringComparison.Ordinal)) throw new LauncherException("El perfil Minecraft recibido no coincide con la cuenta seleccionada. Vuelve a conectar tu cuenta en Cuentas.");
            // The session carries the Minecraft access token, not the Microsoft one.
            return new PremiumGameSession(refreshed, minecraft.AccessToken);
        }
        catch (MsalUiRequiredException) { throw Reconnect(); }
        catch (MsalException ex) { throw MicrosoftFailure(ex); }
        catch (HttpRequestException) { throw new LauncherException("No se pudo renovar la sesión premium. Revisa tu conexión y vuelve a pulsar Jugar."); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new LauncherException("La renovación de sesión agotó el tiempo de espera. Vuelve a pulsar Jugar."); }
        catch (JsonException) { throw new LauncherException("Minecraft devolvió una respuesta de sesión no válida. Inténtalo más tarde."); }
        finally { _gate.Release(); }
    }

    public async Task SignOutAsync(PremiumAccount account, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var client = await GetClientAsync(cancellationToken);
            // The plain-cache account is looked up before any broker removal, and removed last.
            var microsoft = await client.GetAccountAsync(account.MicrosoftAccountId);
            var marker = BrokerMarker(account.MicrosoftAccountId);
            // The marker is deleted only after broker removal succeeds, so a failed removal leaves
            // it for a retry.
            if (File.Exists(marker))
            {
                var broker = await GetBrokerClientAsync(cancellationToken);
                var windows = await broker.GetAccountAsync(account.MicrosoftAccountId);
                if (windows is not null) await broker.RemoveAsync(windows);
                File.Delete(marker);
            }
            if (microsoft is not null) await client.RemoveAsync(microsoft);
        }
        catch (MsalException) { throw new LauncherException("No se pudo retirar la sesión guardada. Vuelve a intentarlo antes de eliminar la cuenta."); }
        finally { _gate.Release(); }
    }

    private async Task<IPublicClientApplication> GetClientAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cached after the first successful build; no lock is needed because every caller already
        // holds _gate.
        if (_client is not null) return _client;
        if (!OperatingSystem.IsWindows()) throw new LauncherException("El almacenamiento seguro de cuentas premium de esta build requiere Windows.");
        try
        {
            var client = PublicClientApplicationBuilder.Create(ClientId)
                .WithAuthority(Authority, true)
                .WithRedirectUri(RedirectUri)
                .WithHttpClientFactory(new MicrosoftHttpClientFactory(_http))
                .Build();
            var directory = Path.Combine(_paths.ConfigDirectory, "auth");
            Directory.CreateDirectory(directory);
            // Token cache file in config/auth. VerifyPersistence throws if the protected storage
            // cannot round-trip, which the catch below turns into the permissions message.
            var cache = await MsalCacheHelper.CreateAsync(new StorageCreationPropertiesBuilder("microsoft.msalcache", directory).Build(), _cacheTrace);
            cache.VerifyPersistence();
            // Hooks the client's cache so MSAL loads from and saves to the file on each access.
            cache.RegisterCache(client.UserTokenCache);
            _cache = cache;
            // Assigned only after every step succeeds, so a failure leaves _client null and the
            // next call retries.
            return _client = client;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw new LauncherException("Windows no pudo preparar el almacenamiento seguro de Microsoft. Comprueba los permisos de la carpeta de datos de Spars."); }
    }

    private string BrokerMarker(string homeAccountId)
    {
        // SHA-256 of the UTF-8 id as 64 uppercase hex characters, giving a file name that is valid
        // whatever characters the id has; the same id always maps to the same marker.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(homeAccountId)));
        return Path.Combine(_paths.ConfigDirectory, "auth", "providers", digest + ".wam");
    }

    private async Task<IPublicClientApplication> GetBrokerClientAsync(CancellationToken cancellationToken)
    {
        // The version check comes before the cache check, so an older Windows is refused even on
        // repeat calls.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063, 0))
            throw new LauncherException("El selector requiere Windows 10 o posterior. Usa Usar navegador / código.");
        if (_brokerClient is not null) return _brokerClient;
        // Ensures _cache exists, since the broker client shares it.
        await GetClientAsync(cancellationToken);
        var client = PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(Authority, true)
            .WithRedirectUri(RedirectUri)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "TelleLor" })
            .WithHttpClientFactory(new MicrosoftHttpClientFactory(_http))
            .Build();
        // Both clients share one cache file, so broker accounts persist alongside device-code
        // accounts.
        _cache!.RegisterCache(client.UserTokenCache);
        return _brokerClient = client;
    }

    private async Task<AuthenticationResult> RestoreMicrosoftAsync(string homeAccountId, CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(cancellationToken);
        var account = await client.GetAccountAsync(homeAccountId);
        if (account is not null)
        {
            // Needing UI here is not final: the broker may still hold a usable session.
            try { return await client.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken); }
            catch (MsalUiRequiredException) { }
        }
        if (File.Exists(BrokerMarker(homeAccountId)))
        {
            var broker = await GetBrokerClientAsync(cancellationToken);
            var brokerAccount = await broker.GetAccountAsync(homeAccountId);
            // A UI-required error from the broker propagates, and RestoreSessionAsync maps it to
            // Reconnect.
            if (brokerAccount is not null) return await broker.AcquireTokenSilent(Scopes, brokerAccount).ExecuteAsync(cancellationToken);
        }
        // Reached when neither cache yields an account for this id.
        throw Reconnect();
    }

    private async Task<MinecraftIdentity> GetMinecraftIdentityAsync(string microsoftToken, CancellationToken cancellationToken)
    {
        // First hop: the Microsoft access token goes in as an RPS ticket with the d= prefix to get
        // an Xbox user token.
        using var xbox = await SendAsync(HttpMethod.Post, "https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftToken },
            RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT",
        }, null, "Xbox Live", cancellationToken);
        var xboxToken = RequiredString(xbox.RootElement, "Token");
        // The user hash is kept to cross-check the XSTS reply and to build the Minecraft identity
        // token.
        var xboxUser = UserHash(xbox.RootElement);
        using var xsts = await SendAsync(HttpMethod.Post, "https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xboxToken } },
            RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT",
        }, null, "XSTS", cancellationToken);
        // The XSTS reply must name the same single user as the Xbox Live reply.
        if (!string.Equals(xboxUser, UserHash(xsts.RootElement), StringComparison.Ordinal)) throw new LauncherException("Xbox devolvió una identidad distinta. Cancela e inicia sesión de nuevo.");
        // The identity token joins the user hash and XSTS token as XBL3.0 x=hash;token.
        using var minecraft = await SendAsync(HttpMethod.Post, "https://api.minecraftservices.com/authentication/login_with_xbox", new { identityToken = "XBL3.0 x=" + xboxUser + ";" + RequiredString(xsts.RootElement, "Token") }, null, "Minecraft Login", cancellationToken);
        var token = RequiredString(minecraft.RootElement, "access_token");
        // expires_in must be a positive integer; a missing, non-numeric or zero value is treated
        // as an expired session, and the value is not otherwise used.
        if (!minecraft.RootElement.TryGetProperty("expires_in", out var expiresIn) || !expiresIn.TryGetInt64(out var expires) || expires <= 0) throw new LauncherException("Minecraft devolvió una sesión caducada. Vuelve a iniciar sesión.");
        // A fresh GUID requestId is sent with each license query.
        using var entitlement = await SendAsync(HttpMethod.Get, "https://api.minecraftservices.com/entitlements/license?requestId=" + Guid.NewGuid().ToString("D"), null, token, "Licencia de Minecraft Java", cancellationToken);
        // Ownership needs at least one item whose string name is game_minecraft or
        // product_minecraft; a missing or non-array items fails too.
        if (!entitlement.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || !items.EnumerateArray().Any(static item => item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && name.GetString() is "game_minecraft" or "product_minecraft"))
            throw new LauncherException("Esta cuenta no tiene una licencia o suscripción activa de Minecraft Java. Usa la cuenta que tiene el juego.");
        using var profile = await SendAsync(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile", null, token, "Perfil de Minecraft Java", cancellationToken);
        // The profile id is returned as the UUID, together with the Minecraft token.
        return new(RequiredString(profile.RootElement, "name"), RequiredString(profile.RootElement, "id"), token);
    }

    /// <summary>
    /// Returns a parsed JSON object the caller must dispose; callers here use using declarations.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string url, object? body, string? token, string stage, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Adds the Xbox contract-version header only for xboxlive.com hosts.
        if (request.RequestUri!.Host.EndsWith(".xboxlive.com", StringComparison.Ordinal)) request.Headers.Add("x-xbl-contract-version", "1");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: WireJson);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            long xboxError = 0;
            // For the two Xbox stages, tries to read the numeric XErr; an empty or non-JSON body
            // leaves it 0, so ServiceFailure falls back to the status code.
            if (stage is "XSTS" or "Xbox Live") { try { using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)); if (json.RootElement.TryGetProperty("XErr", out var error)) error.TryGetInt64(out xboxError); } catch (JsonException) { } }
            throw ServiceFailure(stage, response.StatusCode, xboxError);
        }
        // A JsonException from invalid JSON propagates to the public method's catch.
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // A non-object root, such as an array, is disposed and rejected.
        if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
        document.Dispose();
        throw new LauncherException(stage + " devolvió una respuesta no válida.");
    }

    /// <summary>
    /// The property must be a non-empty string: absent, empty or numeric values all throw the
    /// incomplete-response error.
    /// </summary>
    private static string RequiredString(JsonElement json, string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : throw new LauncherException("La respuesta de autenticación está incompleta. Vuelve a intentarlo más tarde.");
    /// <summary>
    /// Requires DisplayClaims.xui to hold exactly one entry and returns its uhs; zero or two
    /// entries are rejected.
    /// </summary>
    private static string UserHash(JsonElement json) => json.TryGetProperty("DisplayClaims", out var claims) && claims.ValueKind == JsonValueKind.Object && claims.TryGetProperty("xui", out var users) && users.ValueKind == JsonValueKind.Array && users.GetArrayLength() == 1 ? RequiredString(users[0], "uhs") : throw new LauncherException("Xbox no devolvió una identidad válida.");

    private static Uri VerificationUri(string value)
    {
        // Accepts only an absolute https URL with no user info, the default port and a host from
        // the fixed list; an http scheme or explicit non-default port fails.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort && uri.Host is "microsoft.com" or "www.microsoft.com" or "login.microsoftonline.com" or "login.live.com" ? uri : throw new LauncherException("Microsoft no devolvió una dirección de verificación reconocida.");
    }
    /// <summary>
    /// Shared message for every case where the stored sign-in can no longer be used silently.
    /// </summary>
    private static LauncherException Reconnect() => new("Tu sesión Microsoft necesita renovarse. Ve a Cuentas → Usar cuenta de Windows o Usar navegador / código e inicia sesión con la misma cuenta.");

    /// <summary>
    /// Maps known MSAL error codes to specific messages; any other code gets the generic one.
    /// </summary>
    private static LauncherException MicrosoftFailure(MsalException exception) => new(exception.ErrorCode switch
    {
        "invalid_client" or "unauthorized_client" or "invalid_scope" => "Microsoft rechazó la configuración de Spars. La aplicación debe admitir cuentas personales, flujos de cliente público y XboxLive.signin.",
        "access_denied" or "authorization_declined" => "El inicio de sesión fue rechazado o cancelado en Microsoft.",
        "expired_token" or "code_expired" => "El código de Microsoft ha caducado. Pulsa Usar navegador / código para obtener otro.",
        "authentication_canceled" => "Inicio de sesión Microsoft cancelado.",
        _ => "No se pudo completar el inicio de sesión Microsoft. Revisa la conexión y vuelve a intentarlo.",
    });

    private static LauncherException ServiceFailure(string stage, HttpStatusCode status, long xboxError)
    {
        // A recognised XErr wins over the HTTP status: for example, an XSTS 401 whose XErr is
        // listed shows that XErr's message, not the session message.
        var actionable = xboxError switch
        {
            2148916233L => "Esta cuenta necesita un perfil Xbox. Créalo iniciando sesión en xbox.com.",
            2148916235L => "Xbox Live no está disponible para la región de esta cuenta.",
            2148916236L => "Microsoft requiere verificar la edad de la cuenta en su web.",
            2148916237L => "Xbox ha restringido el tiempo de juego de esta cuenta.",
            2148916229L or 2148916238L => "La cuenta requiere autorización de su grupo familiar en Microsoft/Xbox.",
            2148916227L => "Xbox ha bloqueado el acceso de esta cuenta.",
            2148916234L => "Debes aceptar las condiciones de Xbox iniciando sesión en xbox.com.",
            _ => null,
        };
        if (actionable is not null) return new LauncherException(actionable);
        // 404 is special only for the profile stage; a 404 at Minecraft Login falls through to the
        // generic message with HTTP 404.
        if (status == HttpStatusCode.NotFound && stage == "Perfil de Minecraft Java") return new LauncherException("La cuenta todavía no tiene perfil Java. Configura su nombre de jugador en minecraft.net.");
        if (status == HttpStatusCode.Forbidden) return new LauncherException(stage + " rechazó el acceso (403). Comprueba la autorización de esta aplicación para Minecraft Services y los permisos de la cuenta.");
        if (status == HttpStatusCode.Unauthorized) return new LauncherException(stage + " rechazó la sesión. Vuelve a conectar tu cuenta Microsoft.");
        if (status == HttpStatusCode.TooManyRequests) return new LauncherException(stage + " ha limitado los intentos. Espera unos minutos antes de reintentar.");
        return new LauncherException(stage + $" no está disponible (HTTP {(int)status}). Inténtalo más tarde.");
    }

    /// <summary>
    /// Unregisters both clients from the shared cache, then disposes the HttpClient they also use,
    /// so neither client works afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_client is not null) _cache?.UnregisterCache(_client.UserTokenCache);
        if (_brokerClient is not null) _cache?.UnregisterCache(_brokerClient.UserTokenCache);
        _http.Dispose();
        _cacheTrace.Close();
    }
    /// <summary>
    /// Hands MSAL the same HttpClient, so its traffic shares the no-redirect handler and the
    /// 45-second timeout.
    /// </summary>
    private sealed class MicrosoftHttpClientFactory(HttpClient client) : IMsalHttpClientFactory { public HttpClient GetHttpClient() => client; }
    /// <summary>
    /// Result of the token chain: profile name, profile id as UUID, and the Minecraft access token.
    /// </summary>
    private sealed record MinecraftIdentity(string Name, string Uuid, string AccessToken);
}

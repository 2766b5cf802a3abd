/*
 * Prepares one fixed game version for launch. It downloads the version manifest, then the version
 * metadata, the client jar, the libraries allowed on this platform, native archives, the asset
 * index, the assets and an optional logging config, each through the shared VerifiedDownloader
 * with the hash and size the metadata gives. PrepareInternalAsync is the one pipeline behind every
 * public entry point; includeNative decides whether the native client files are put at the front
 * of the classpath. The Forge and OptiFine variants hand the vanilla result on to
 * ForgeOptiFineInstaller. Relative paths from metadata and zip entries are resolved and checked to
 * stay under their root folder before any file is written.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Application.Launching;
using TelleLor.Domain.Launching;
using TelleLor.Infrastructure.Logging;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// All three helper installers are built in the constructor and share a single VerifiedDownloader,
/// so every download goes through the same verification path.
/// </summary>
public sealed class MinecraftInstaller : IMinecraftInstaller
{
    /// <summary>
    /// The manifest is stored under MinecraftDirectory; ResolveVersionReferenceAsync forces a fresh
    /// download of it when the version cannot be found in the stored copy.
    /// </summary>
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// Asset objects are fetched as base/first-two-hash-chars/hash, which mirrors the local objects
    /// folder layout built in DownloadAssetsAsync.
    /// </summary>
    private const string AssetsBaseUrl = "https://resources.download.minecraft.net";
    /// <summary>
    /// Case-insensitive matching lets JSON property names bind to the metadata types used here
    /// whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppPaths _paths;
    private readonly VerifiedDownloader _downloader;
    private readonly NativeClientInstaller _nativeClient;
    private readonly ForgeOptiFineInstaller _forgeOptiFine;
    private readonly ILauncherLog _log;

    /// <summary>
    /// Delegates straight to the Forge/OptiFine installer; no vanilla preparation or download
    /// happens here.
    /// </summary>
    public Task ImportOptiFineAsync(
        string source,
        CancellationToken cancellationToken = default)
        => _forgeOptiFine.ImportOptiFineAsync(source, cancellationToken);

    /// <summary>
    /// bundledNativeClientJar is only forwarded to NativeClientInstaller; the HttpClient goes both
    /// into the shared downloader and directly to ForgeOptiFineInstaller.
    /// </summary>
    public MinecraftInstaller(
        AppPaths paths,
        HttpClient httpClient,
        ILauncherLog log,
        string? bundledNativeClientJar = null)
    {
        _paths = paths;
        _downloader = new VerifiedDownloader(httpClient);
        _nativeClient = new NativeClientInstaller(paths, _downloader, log, bundledNativeClientJar);
        _forgeOptiFine = new ForgeOptiFineInstaller(paths, httpClient, _downloader, log);
        _log = log;
    }

    /// <summary>
    /// Same as the Native variant of the other overload: native client files are included and the
    /// launchwrapper main class is used.
    /// </summary>
    public async Task<PreparedMinecraftVersion> PrepareAsync(
        string version,
        IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => await PrepareInternalAsync(version, includeNative: true, progress, cancellationToken);

    public async Task<PreparedMinecraftVersion> PrepareAsync(
        string version,
        MinecraftClientVariant clientVariant,
        string? optiFineJarPath,
        IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The Native variant takes the native client path and never accepts an OptiFine jar.
        if (clientVariant == MinecraftClientVariant.Native)
        {
            if (!string.IsNullOrWhiteSpace(optiFineJarPath))
            {
                throw new ArgumentException(
                    "OptiFine solo puede especificarse para la variante Forge.",
                    nameof(optiFineJarPath));
            }

            return await PrepareInternalAsync(
                version,
                includeNative: true,
                progress,
                cancellationToken);
        }

        // Any other value, including an undefined cast enum, is rejected before any directory is
        // created or file downloaded.
        if (clientVariant is not (MinecraftClientVariant.Forge or MinecraftClientVariant.OptiFine))
        {
            throw new ArgumentOutOfRangeException(nameof(clientVariant));
        }

        // Forge and OptiFine start from a vanilla preparation without the native client, then hand
        // it to the Forge installer.
        var preparedVanilla = await PrepareInternalAsync(
            version,
            includeNative: false,
            progress,
            cancellationToken);

        // competitive is true only for the OptiFine variant; optiFineJarPath passes through
        // unchanged and may be null.
        return await _forgeOptiFine.PrepareAsync(
            preparedVanilla,
            optiFineJarPath,
            progress,
            cancellationToken,
            competitive: clientVariant == MinecraftClientVariant.OptiFine);
    }

    /// <summary>
    /// Runs the same pipeline without the native client, so the main class comes from the version
    /// metadata and no bootstrap arguments are set.
    /// </summary>
    public async Task<PreparedMinecraftVersion> PrepareVanillaBenchmarkAsync(
        string version,
        IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => await PrepareInternalAsync(version, includeNative: false, progress, cancellationToken);

    /// <summary>
    /// Steps run in a fixed order because each depends on the one before: manifest, version JSON,
    /// client jar, libraries and natives, native client, asset index and assets, logging config.
    /// Progress moves from 0.02 through 0.08, libraries span 0.10 to 0.38, assets span 0.40 to
    /// 0.95, and ready is 0.98.
    /// </summary>
    private async Task<PreparedMinecraftVersion> PrepareInternalAsync(
        string version,
        bool includeNative,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Only an exact ordinal match passes; any other string throws before directories are
        // created.
        if (!string.Equals(version, "1.8.9", StringComparison.Ordinal))
        {
            throw new NotSupportedException("Esta etapa del launcher solo admite Minecraft 1.8.9.");
        }

        _paths.EnsureCreated();
        progress?.Report(new LaunchProgress("metadata", "Obteniendo metadatos oficiales…", 0.02));

        var manifestPath = Path.Combine(_paths.MinecraftDirectory, "version_manifest_v2.json");
        // No hash is passed for the manifest because none is known until it has been read.
        await _downloader.DownloadAsync(ManifestUrl, manifestPath, cancellationToken: cancellationToken);
        // This may trigger a second, forced manifest download if the stored file is unreadable or
        // lacks the version.
        var reference = await ResolveVersionReferenceAsync(manifestPath, version, cancellationToken);

        var versionDirectory = Path.Combine(_paths.VersionsDirectory, version);
        var versionJsonPath = Path.Combine(versionDirectory, version + ".json");
        // The version JSON is checked against the SHA-1 taken from the manifest entry.
        await _downloader.DownloadAsync(
            reference.Url, versionJsonPath, reference.Sha1, cancellationToken: cancellationToken);
        var metadata = await ReadJsonAsync<VersionMetadata>(versionJsonPath, cancellationToken);

        progress?.Report(new LaunchProgress("client", "Preparando el cliente 1.8.9…", 0.08));
        var clientJar = Path.Combine(versionDirectory, version + ".jar");
        await Download(metadata.Downloads.Client, clientJar, cancellationToken);

        var platform = MinecraftPlatform.Current;
        var nativesDirectory = Path.Combine(_paths.NativesDirectory, version, platform.OsName);
        Directory.CreateDirectory(nativesDirectory);

        var classpath = new List<string>();
        // Rules are applied before the loop so the progress count covers only processed libraries.
        // With 40 allowed libraries, the 10th reports 0.10 + 0.28*10/40 = 0.17 and the last
        // reports 0.38; an empty list skips the loop and its division.
        var libraries = metadata.Libraries.Where(library => LibraryRuleEvaluator.IsAllowed(library, platform)).ToArray();
        for (var index = 0; index < libraries.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var library = libraries[index];
            progress?.Report(new LaunchProgress(
                "libraries",
                $"Librerías {index + 1}/{libraries.Length}: {library.Name}",
                0.10 + (0.28 * (index + 1) / libraries.Length)));

            // Libraries that carry only native classifiers have no artifact path and add nothing
            // to the classpath.
            if (library.Downloads.Artifact is { Path: not null } artifact)
            {
                var artifactPath = SafeCombine(_paths.LibrariesDirectory, artifact.Path);
                await Download(artifact, artifactPath, cancellationToken);
                // For this one exact log4j-core coordinate, the classpath gets a copy created in
                // MinecraftSecurityDirectory, while the downloaded original stays in the libraries
                // folder.
                if (string.Equals(
                        library.Name,
                        "org.apache.logging.log4j:log4j-core:2.0-beta9",
                        StringComparison.Ordinal))
                {
                    var hardenedLog4jCoreJar = MinecraftLog4jCoreHardener.CreateHardenedCopy(
                        artifactPath,
                        _paths.MinecraftSecurityDirectory);
                    classpath.Add(hardenedLog4jCoreJar);
                    _log.Info("Log4j heredado se cargará desde una copia local sin JndiLookup.");
                }
                else
                {
                    classpath.Add(artifactPath);
                }
            }

            // A library yields native files only when its natives map has an entry for this OS and
            // the resulting classifier key exists in Downloads.Classifiers with a path.
            var classifierKey = ResolveNativeClassifier(library, platform);
            if (classifierKey is not null &&
                library.Downloads.Classifiers?.TryGetValue(classifierKey, out var native) == true &&
                native.Path is not null)
            {
                var nativePath = SafeCombine(_paths.LibrariesDirectory, native.Path);
                await Download(native, nativePath, cancellationToken);
                // Extract.Exclude prefixes, when present, are passed through so matching archive
                // entries are skipped.
                ExtractNatives(nativePath, nativesDirectory, library.Extract?.Exclude);
            }
        }

        if (includeNative)
        {
            var nativeFiles = await _nativeClient.PrepareAsync(progress, cancellationToken);
            // Native client files are inserted ahead of every library and the client jar, so the
            // JVM finds their classes first on the classpath.
            classpath.InsertRange(0, nativeFiles);
        }
        // The client jar always comes last on the classpath, in both variants.
        classpath.Add(clientJar);

        progress?.Report(new LaunchProgress("assets", "Obteniendo el índice de recursos…", 0.40));
        var assetIndexPath = Path.Combine(
            _paths.AssetsDirectory, "indexes", metadata.AssetIndex.Id + ".json");
        // The asset index file is verified with its own metadata hash before its object list is
        // read.
        await Download(metadata.AssetIndex, assetIndexPath, cancellationToken);
        var assetIndex = await ReadJsonAsync<AssetIndex>(assetIndexPath, cancellationToken);
        await DownloadAssetsAsync(assetIndex, progress, cancellationToken);

        string? loggingArgument = null;
        string? loggingConfiguration = null;
        // Logging is optional; without a client logging entry both values stay null in the
        // returned record.
        if (metadata.Logging?.Client is { } client)
        {
            var localConfig = Path.Combine(
                _paths.AssetsDirectory, "log_configs", client.File.Path ?? "client-1.7.xml");
            await Download(client.File, localConfig, cancellationToken);
            // The launch uses a version-specific sanitized copy; the downloaded config stays
            // beside it unchanged.
            loggingConfiguration = Path.Combine(
                _paths.AssetsDirectory, "log_configs", "tellelor-" + version + ".xml");
            MinecraftLoggingConfigurationSanitizer.CreateSafeCopy(localConfig, loggingConfiguration);
            loggingArgument = client.Argument;
        }

        // Each version gets its own game directory under InstancesDirectory.
        var workingDirectory = Path.Combine(_paths.InstancesDirectory, version);
        Directory.CreateDirectory(workingDirectory);

        var variant = includeNative ? "Spars Native" : "vanilla de referencia";
        _log.Info($"Minecraft {version} ({variant}) preparado. Classpath: {classpath.Count} archivos; " +
                  $"assets: {assetIndex.Objects.Count}.");
        progress?.Report(new LaunchProgress(
            "ready",
            "Minecraft 1.8.9 (" + variant + ") está preparado.",
            0.98));
        // With the native client, the main class is the launchwrapper entry and a tweak-class pair
        // is added as bootstrap arguments. Without it, the metadata main class is used and the
        // bootstrap list is empty. IncludeSparsRuntimeArguments mirrors includeNative.
        return new PreparedMinecraftVersion(
            VersionId: metadata.Id,
            MainClass: includeNative ? "net.minecraft.launchwrapper.Launch" : metadata.MainClass!,
            MinecraftArguments: metadata.MinecraftArguments!,
            ClientJarPath: clientJar,
            LibrariesDirectory: _paths.LibrariesDirectory,
            ClasspathEntries: classpath,
            AssetsDirectory: _paths.AssetsDirectory,
            AssetIndexId: metadata.AssetIndex.Id,
            NativesDirectory: nativesDirectory,
            GameDirectory: workingDirectory,
            LoggingArgument: loggingArgument,
            LoggingConfigurationPath: loggingConfiguration,
            BootstrapArguments: includeNative
                ? ["--tweakClass", "pro.spars.client.integration.SparsNativeTweaker"]
                : Array.Empty<string>(),
            IncludeSparsRuntimeArguments: includeNative);
    }

    /// <summary>
    /// Several asset names can share one object hash, so objects are de-duplicated by hash before
    /// download. At most 8 downloads run at once. A failure does not stop the other tasks;
    /// exceptions are collected and checked only after every task has finished.
    /// </summary>
    private async Task DownloadAssetsAsync(
        AssetIndex index,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        var uniqueAssets = index.Objects.Values
            .GroupBy(asset => asset.Hash)
            .Select(group => group.First())
            .ToArray();
        var completed = 0;
        using var gate = new SemaphoreSlim(8);
        var errors = new ConcurrentQueue<Exception>();
        await Task.WhenAll(uniqueAssets.Select(async asset =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                // The first two characters of the hash name the subfolder both in the URL and on
                // disk; the hash and size double as the expected checksum and length.
                var prefix = asset.Hash[..2];
                var destination = Path.Combine(_paths.AssetsDirectory, "objects", prefix, asset.Hash);
                await _downloader.DownloadAsync(
                    $"{AssetsBaseUrl}/{prefix}/{asset.Hash}",
                    destination,
                    asset.Hash,
                    asset.Size,
                    cancellationToken);
                // The lambdas run concurrently, so the counter is incremented atomically and
                // follows completion order, not asset order. Progress is reported on the first,
                // the last and every 50th; with 1200 assets, count 600 reports 0.40 +
                // 0.55*600/1200 = 0.675.
                var count = Interlocked.Increment(ref completed);
                if (count == 1 || count == uniqueAssets.Length || count % 50 == 0)
                {
                    progress?.Report(new LaunchProgress(
                        "assets",
                        $"Recursos {count}/{uniqueAssets.Length}",
                        0.40 + (0.55 * count / uniqueAssets.Length)));
                }
            }
            catch (Exception exception)
            {
                errors.Enqueue(exception);
            }
            finally
            {
                gate.Release();
            }
        }));

        // Only the first queued exception is rethrown; any further failures are dropped.
        if (errors.TryDequeue(out var failure))
        {
            throw failure;
        }
    }

    /// <summary>
    /// Passes the metadata URL, SHA-1 and size straight to the shared downloader.
    /// </summary>
    private Task Download(DownloadInfo info, string destination, CancellationToken cancellationToken)
        => _downloader.DownloadAsync(
            info.Url, destination, info.Sha1, info.Size, cancellationToken);

    /// <summary>
    /// Reads the manifest already on disk first. If the version is missing, or the read fails with
    /// a JSON, data or IO error, it logs, forces a fresh download and reads again. A second miss
    /// throws LauncherException, and errors from that second read are not caught here.
    /// </summary>
    private async Task<VersionReference> ResolveVersionReferenceAsync(
        string manifestPath, string version, CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await ReadJsonAsync<VersionManifest>(manifestPath, cancellationToken);
            var cached = manifest.Versions.FirstOrDefault(item => item.Id == version);
            if (cached is not null)
            {
                return cached;
            }
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or IOException)
        {
            _log.Info("El manifiesto local de Minecraft no es utilizable (" +
                      exception.GetType().Name + "); se descargará de nuevo.");
        }

        await _downloader.DownloadAsync(
            ManifestUrl, manifestPath, forceDownload: true, cancellationToken: cancellationToken);
        var refreshed = await ReadJsonAsync<VersionManifest>(manifestPath, cancellationToken);
        return refreshed.Versions.FirstOrDefault(item => item.Id == version)
               ?? throw new LauncherException($"Minecraft {version} no aparece en el manifiesto oficial.");
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into InvalidDataException, which the
    /// manifest resolver above treats as an unusable file.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
               ?? throw new InvalidDataException($"El JSON {Path.GetFileName(path)} está vacío o no es válido.");
    }

    /// <summary>
    /// Returns null when the library has no natives map or no entry for this OS. Otherwise ${arch}
    /// becomes 64 or 32 based on the operating system's bitness, not the process's: for example
    /// natives-windows-${arch} becomes natives-windows-64 on a 64-bit OS.
    /// </summary>
    private static string? ResolveNativeClassifier(LibraryMetadata library, MinecraftPlatform platform)
    {
        if (library.Natives?.TryGetValue(platform.OsName, out var value) != true)
        {
            return null;
        }

        var arch = Environment.Is64BitOperatingSystem ? "64" : "32";
        return value.Replace("${arch}", arch, StringComparison.Ordinal);
    }

    /// <summary>
    /// Directory entries (empty Name) and META-INF entries are skipped, and exclude prefixes are
    /// matched case-insensitively against the full entry name. An entry that resolves outside
    /// destination throws, which stops the remaining extraction. Each entry is first written to a
    /// uniquely named .part file; an identical existing file is left in place, otherwise the staged
    /// file is moved over it.
    /// </summary>
    internal static void ExtractNatives(
        string archivePath,
        string destination,
        IReadOnlyList<string>? excludes)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        // The trailing separator stops a sibling folder from matching: with destination /n/x, the
        // path /n/xy/lib starts with /n/x but not with /n/x/.
        var rootPrefix = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name) ||
                entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (excludes is not null && excludes.Any(prefix =>
                    entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var destinationPath = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!destinationPath.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Entrada insegura en la librería nativa: " + entry.FullName);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            var stagingPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // Reutilizar las bibliotecas nativas evita bloquear el launcher si un proceso anterior
                // todavía las carga; extraer siempre el mismo contenido permite omitir ese archivo.
                entry.ExtractToFile(stagingPath, overwrite: false);
                // The continue still runs the finally block below, so the staged copy is removed
                // even when the existing file is kept.
                if (File.Exists(destinationPath) && FilesHaveSameContent(destinationPath, stagingPath))
                {
                    continue;
                }

                File.Move(stagingPath, destinationPath, overwrite: true);
            }
            finally
            {
                // After a successful move nothing remains at the staging path; IO and access
                // errors from this cleanup are swallowed so they never replace the extraction
                // result.
                try { File.Delete(stagingPath); }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Files of different length are unequal at once; only equal lengths pay for hashing both files
    /// with SHA-256.
    /// </summary>
    internal static bool FilesHaveSameContent(string left, string right)
    {
        var leftInfo = new FileInfo(left);
        var rightInfo = new FileInfo(right);
        if (leftInfo.Length != rightInfo.Length)
        {
            return false;
        }

        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        return SHA256.HashData(leftStream).AsSpan().SequenceEqual(SHA256.HashData(rightStream));
    }

    /// <summary>
    /// Forward slashes from metadata are converted before combining. The full path must start with
    /// the root plus a separator, compared ordinally, so a value such as ../x throws
    /// InvalidDataException instead of resolving outside root.
    /// </summary>
    private static string SafeCombine(string root, string relativePath)
    {
        var rootPrefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(
            Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Ruta insegura en metadatos: " + relativePath);
        }

        return combined;
    }
}

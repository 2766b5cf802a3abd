/*
 * Installs Forge and OptiFine for Minecraft 1.8.9 on top of an already prepared vanilla version,
 * and returns a copy of that version that launches through Forge. PrepareAsync downloads the
 * official Forge installer and validates its install_profile.json against the expected 1.8.9
 * values. It then fetches each client library, or extracts the universal JAR from the installer,
 * and places an OptiFine JAR, hash-checked before use, into the instance's mods folder. OptiFine
 * comes from a caller path, an environment variable, the managed copy, or the OptiFine download
 * page, in that order. Every file is checked against a fixed SHA-1 before it is used.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Launching;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Minecraft;

internal sealed class ForgeOptiFineInstaller
{
    /// <summary>
    /// Pinned Forge and OptiFine identifiers; ReadAndValidateProfileAsync rejects any installer
    /// profile whose target, path or id differ from these.
    /// </summary>
    internal const string ForgeVersion = "1.8.9-11.15.1.2318-1.8.9";
    internal const string ForgeProfileId = "1.8.9-forge1.8.9-11.15.1.2318-1.8.9";
    internal const string OptiFineVersion = "1.8.9_HD_U_M5";
    internal const string OptiFineFileName = "OptiFine_1.8.9_HD_U_M5.jar";

    private const string ForgeCoordinate = "net.minecraftforge:forge:" + ForgeVersion;
    /// <summary>
    /// Fixed hashes and size: every Forge and OptiFine file is accepted only if its SHA-1 matches,
    /// and OptiFine files must also match the byte size.
    /// </summary>
    private const string ForgeInstallerSha1 = "ec0293ff0776b8831f2ed90511bab76e635dda0c";
    private const string ForgeUniversalSha1 = "beda619c465af293e63952dd573c137c17c0a4cd";
    private const string OptiFineSha1 = "d362d58a28f5373b141b9e426e8e160638bfafcd";
    private const long OptiFineSize = 2_585_014L;
    private const string MinecraftLibrariesUrl = "https://libraries.minecraft.net/";
    private const string ForgeMavenUrl = "https://maven.minecraftforge.net/";
    /// <summary>
    /// Case-insensitive binding lets JSON keys such as "install" and "versionInfo" fill the
    /// PascalCase properties of the profile classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Accepts exactly 40 hex digits, which is how a SHA-1 digest is written out.
    /// </summary>
    private static readonly Regex Sha1Pattern = new("^[a-fA-F0-9]{40}$", RegexOptions.CultureInvariant);

    private readonly AppPaths _paths;
    private readonly HttpClient _httpClient;
    private readonly VerifiedDownloader _downloader;
    private readonly ILauncherLog _log;

    public ForgeOptiFineInstaller(AppPaths paths, HttpClient httpClient, VerifiedDownloader downloader, ILauncherLog log)
    {
        _paths = paths;
        _httpClient = httpClient;
        _downloader = downloader;
        _log = log;
    }

    /// <summary>
    /// Returns the vanilla version with Forge's id, main class, arguments and classpath swapped in,
    /// and with a per-mode instance directory. When competitive is true it also prepares the
    /// runtime from SparsForgeRuntimeInstaller and sets IncludeSparsRuntimeArguments. Progress
    /// moves from 0.32 to 0.98.
    /// </summary>
    public async Task<PreparedMinecraftVersion> PrepareAsync(
        PreparedMinecraftVersion vanilla,
        string optiFineJarPath,
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken,
        bool competitive = false)
    {
        progress?.Report(new LaunchProgress("forge", "Preparando Forge 11.15.1.2318…", 0.32));
        var installerPath = Path.Combine(
            _paths.ForgeInstallerDirectory,
            "forge-" + ForgeVersion + "-installer.jar");
        const string installerUrl = ForgeMavenUrl + "net/minecraftforge/forge/" +
            ForgeVersion + "/forge-" + ForgeVersion + "-installer.jar";
        // The installer must be present before the profile can be read or the universal JAR
        // extracted, so it is fetched and hash-checked first.
        await _downloader.DownloadAsync(installerUrl, installerPath, ForgeInstallerSha1, null,
            cancellationToken);

        var profile = await ReadAndValidateProfileAsync(installerPath, cancellationToken);
        var forgeClasspath = new List<string>();
        for (var index = 0; index < profile.VersionInfo.Libraries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var library = profile.VersionInfo.Libraries[index];
            // Only an explicit false skips a library; a missing clientreq (null) counts as
            // required.
            if (library.ClientRequired == false)
            {
                continue;
            }

            // Progress fills 0.33 to 0.39 across the list; with 10 libraries the fifth (index 4)
            // reports 0.33 + 0.06 × 5 / 10 = 0.36. Skipped libraries still count toward the total.
            progress?.Report(new LaunchProgress(
                "forge-libraries",
                $"Forge {index + 1}/{profile.VersionInfo.Libraries.Count}: {library.Name}",
                0.33 + (0.06 * (index + 1) / profile.VersionInfo.Libraries.Count)));

            var artifact = ResolveMavenArtifact(library);
            // SafeCombine stops a crafted coordinate from writing outside the libraries directory.
            var destination = SafeCombine(_paths.LibrariesDirectory, artifact.RelativePath);
            // The Forge artifact itself is not downloaded; its universal JAR is taken from inside
            // the installer already verified above.
            if (string.Equals(library.Name, ForgeCoordinate, StringComparison.Ordinal))
            {
                await ExtractForgeUniversalAsync(installerPath, profile.Install.FilePath, destination, cancellationToken);
            }
            else
            {
                // A 40-hex checksum from the profile is preferred; if there is none, the
                // repository's .sha1 file supplies the expected hash.
                var sha1 = library.Checksums?.FirstOrDefault(value => Sha1Pattern.IsMatch(value))
                    ?? await ReadRemoteSha1Async(artifact.Url, cancellationToken);
                await _downloader.DownloadAsync(artifact.Url, destination, sha1, cancellationToken: cancellationToken);
            }
            forgeClasspath.Add(destination);
        }

        // Competitive and normal modes use separate instance folders, so their mods do not mix.
        var gameDirectory = Path.Combine(_paths.InstancesDirectory, competitive
            ? "1.8.9-spars-competitive"
            : "1.8.9-forge-optifine");
        Directory.CreateDirectory(gameDirectory);

        progress?.Report(new LaunchProgress(
            "optifine", "Preparando OptiFine desde su fuente oficial…", 0.40));
        await InstallOptiFineAsync(gameDirectory, optiFineJarPath, cancellationToken);
        if (competitive)
        {
            progress?.Report(new LaunchProgress(
                "patcher", "Preparando PolyPatcher desde su fuente oficial…", 0.43));
            await new SparsForgeRuntimeInstaller(_paths, _log, null, _downloader)
                .PrepareAsync(gameDirectory, cancellationToken);
        }

        // Forge entries come first, and Distinct keeps the first copy of each path, so a Forge
        // library takes precedence over a vanilla entry with the same path, compared without
        // regard to case.
        var classpath = forgeClasspath
            .Concat(vanilla.ClasspathEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _log.Info("Minecraft 1.8.9 Forge + OptiFine preparado. " +
            "Forge " + ForgeVersion + "; " +
            "OptiFine " + OptiFineVersion + "; classpath: " + classpath.Length + " archivos.");
        progress?.Report(new LaunchProgress(
            "ready", "Minecraft 1.8.9 con Forge + OptiFine está preparado.", 0.98));

        // The record copy clears BootstrapArguments, so no bootstrap arguments carried over from
        // the vanilla version reach the Forge launch.
        return vanilla with
        {
            VersionId = profile.VersionInfo.Id,
            MainClass = profile.VersionInfo.MainClass,
            MinecraftArguments = profile.VersionInfo.MinecraftArguments,
            ClasspathEntries = classpath,
            GameDirectory = gameDirectory,
            BootstrapArguments = [],
            IncludeSparsRuntimeArguments = competitive
        };
    }

    /// <summary>
    /// Opens the installer as a ZIP and deserializes install_profile.json. It throws
    /// InvalidDataException if the entry is missing, the JSON is null, or any checked field differs
    /// from the pinned 1.8.9 Forge values. Missing JSON fields stay empty strings and so fail these
    /// checks.
    /// </summary>
    private async Task<ForgeInstallProfile> ReadAndValidateProfileAsync(
        string installerPath, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(installerPath);
        var entry = archive.GetEntry("install_profile.json")
            ?? throw new InvalidDataException("El instalador oficial de Forge no contiene install_profile.json.");
        await using var stream = entry.Open();
        var profile = await JsonSerializer.DeserializeAsync<ForgeInstallProfile>(
            stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("El perfil del instalador de Forge está vacío.");
        if (!string.Equals(profile.Install.Minecraft, "1.8.9", StringComparison.Ordinal) ||
            !string.Equals(profile.Install.Target, ForgeProfileId, StringComparison.Ordinal) ||
            !string.Equals(profile.Install.Path, ForgeCoordinate, StringComparison.Ordinal) ||
            !string.Equals(profile.VersionInfo.Id, ForgeProfileId, StringComparison.Ordinal) ||
            !string.Equals(profile.VersionInfo.MainClass, "net.minecraft.launchwrapper.Launch", StringComparison.Ordinal) ||
            !profile.VersionInfo.MinecraftArguments.Contains("--tweakClass net.minecraftforge.fml.common.launcher.FMLTweaker", StringComparison.Ordinal))
        {
            throw new InvalidDataException("El perfil de Forge no coincide con la variante 1.8.9 esperada.");
        }
        return profile;
    }

    /// <summary>
    /// Skips work when the destination already has the universal SHA-1. Otherwise it copies the
    /// installer entry named by the profile's filePath to a uniquely named .part file, verifies it,
    /// and only then moves it over the destination. A failed copy or check therefore never leaves a
    /// bad JAR in place.
    /// </summary>
    private static async Task ExtractForgeUniversalAsync(
        string installerPath, string entryName, string destination, CancellationToken cancellationToken)
    {
        if (await VerifiedDownloader.IsValidAsync(destination, ForgeUniversalSha1, null, cancellationToken))
        {
            return;
        }
        using var archive = ZipFile.OpenRead(installerPath);
        var entry = archive.GetEntry(entryName)
            ?? throw new InvalidDataException("El instalador de Forge no contiene " + entryName + ".");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + $".{Guid.NewGuid():N}.part";
        try
        {
            await using (var source = entry.Open())
            await using (var target = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await source.CopyToAsync(target, cancellationToken);
            }
            if (!await VerifiedDownloader.IsValidAsync(temporary, ForgeUniversalSha1, null, cancellationToken))
            {
                throw new InvalidDataException("El JAR universal extraído de Forge no coincide con su SHA-1 oficial.");
            }
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary no longer exists; after a failure this removes
            // the partial file.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Source priority is the requested path, then the SPARS_OPTIFINE_1_8_9_JAR environment
    /// variable, then the managed copy. A download runs only when neither external path exists and
    /// the managed copy fails verification.
    /// </summary>
    private async Task InstallOptiFineAsync(
        string gameDirectory, string requestedPath, CancellationToken cancellationToken)
    {
        var environmentPath = Environment.GetEnvironmentVariable("SPARS_OPTIFINE_1_8_9_JAR");
        var existingPath = FirstExistingPath(requestedPath, environmentPath);
        var source = existingPath
            ?? _paths.ManagedOptiFineJarFile;
        if (existingPath is null &&
            !await VerifiedDownloader.IsValidAsync(
                source, OptiFineSha1, OptiFineSize, cancellationToken))
        {
            await DownloadOptiFineAsync(cancellationToken);
        }

        // An external file is never replaced by a download. If it exists but has the wrong hash or
        // size, this throws instead of falling back.
        if (!await VerifiedDownloader.IsValidAsync(source, OptiFineSha1, OptiFineSize, cancellationToken))
        {
            throw new LauncherException(
                "El archivo " + Path.GetFileName(source) + " no es el OptiFine 1.8.9 HD U M5 original esperado.");
        }

        // The verified JAR is first stored as the managed copy and then copied from there into the
        // instance's mods folder, so both places hold the same checked file.
        await CopyVerifiedAsync(source, _paths.ManagedOptiFineJarFile, cancellationToken);
        var mods = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(mods);
        await CopyVerifiedAsync(_paths.ManagedOptiFineJarFile,
            Path.Combine(mods, OptiFineFileName), cancellationToken);
    }

    /// <summary>
    /// Fetches the OptiFine download page and looks for the first link that is HTTPS on
    /// optifine.net with path /downloadx and the expected f= file name. It downloads that link into
    /// the managed copy with SHA-1, size and SHA-256 checks.
    /// </summary>
    private async Task DownloadOptiFineAsync(CancellationToken cancellationToken)
    {
        using var response = await HttpsDownloads.GetAsync(
            _httpClient,
            "https://optifine.net/adloadx?f=" + OptiFineFileName,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var bytes = new byte[128 * 1024];
        var count = 0;
        int read;
        // Reads at most 128 KiB. The loop stops when the stream ends or the buffer is full.
        while (count < bytes.Length &&
            (read = await stream.ReadAsync(bytes.AsMemory(count), cancellationToken)) > 0)
        {
            count += read;
        }
        // A full buffer is treated as oversize, even when the page happens to be exactly 128 KiB
        // long.
        if (count == bytes.Length)
        {
            throw new InvalidDataException("La página de descarga de OptiFine es demasiado grande.");
        }
        var html = System.Text.Encoding.UTF8.GetString(bytes, 0, count);
        Uri? downloadUri = null;
        // The one-second regex timeout bounds matching time on unexpected page content.
        foreach (Match match in Regex.Matches(
            html, "href\\s*=\\s*['\"]([^'\"]+)['\"]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            // Relative hrefs are resolved against the page URL. Entities such as &amp; are decoded
            // first so that query matching sees the real text.
            if (Uri.TryCreate(
                    new Uri("https://optifine.net/adloadx?f=" + OptiFineFileName),
                    WebUtility.HtmlDecode(match.Groups[1].Value), out var candidateUri) &&
                candidateUri.Scheme == Uri.UriSchemeHttps &&
                candidateUri.Host == "optifine.net" &&
                candidateUri.AbsolutePath == "/downloadx" &&
                candidateUri.Query.Contains("f=" + OptiFineFileName, StringComparison.Ordinal))
            {
                downloadUri = candidateUri;
                break;
            }
        }
        // No qualifying link means the page did not offer the file, and the user is told to retry
        // or import the JAR manually.
        if (downloadUri is null)
        {
            throw new LauncherException(
                "OptiFine no ofrece ahora su descarga automática. " +
                "Reintenta Jugar o importa el JAR M5 original desde Ajustes.");
        }
        await _downloader.DownloadAsync(
            downloadUri.AbsoluteUri,
            _paths.ManagedOptiFineJarFile,
            OptiFineSha1,
            OptiFineSize,
            cancellationToken,
            expectedSha256: "2739760a70fca6ae5c7dc817bcc6283f18f55e38fa23778da7f387a6b724b2c4");
    }

    /// <summary>
    /// Accepts a JAR only if its SHA-1 and size match M5, then stores it as the managed copy that
    /// InstallOptiFineAsync falls back to.
    /// </summary>
    public async Task ImportOptiFineAsync(string source, CancellationToken cancellationToken = default)
    {
        if (!await VerifiedDownloader.IsValidAsync(
                source, OptiFineSha1, OptiFineSize, cancellationToken))
        {
            throw new LauncherException("Selecciona el JAR original OptiFine 1.8.9 HD U M5.");
        }
        await CopyVerifiedAsync(source, _paths.ManagedOptiFineJarFile, cancellationToken);
    }

    /// <summary>
    /// Returns the full path of the first candidate that names an existing file, skipping null or
    /// blank entries, or null if none exist.
    /// </summary>
    private static string? FirstExistingPath(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }
            var full = Path.GetFullPath(candidate);
            if (File.Exists(full))
            {
                return full;
            }
        }
        return null;
    }

    /// <summary>
    /// Used only for OptiFine, since it checks against the OptiFine SHA-1 and size. It does nothing
    /// when source and destination resolve to the same path, compared without regard to case, or
    /// when the destination already verifies. Otherwise it copies through a GUID-named .part file,
    /// verifies the copy, and then moves it into place.
    /// </summary>
    private static async Task CopyVerifiedAsync(
        string source, string destination, CancellationToken cancellationToken)
    {
        var sourcePath = Path.GetFullPath(source);
        var destinationPath = Path.GetFullPath(destination);
        if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (await VerifiedDownloader.IsValidAsync(
                destinationPath, OptiFineSha1, OptiFineSize, cancellationToken))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var temporary = destinationPath + $".{Guid.NewGuid():N}.part";
        try
        {
            await using (var input = new FileStream(
                sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await input.CopyToAsync(output, cancellationToken);
            }
            if (!await VerifiedDownloader.IsValidAsync(
                    temporary, OptiFineSha1, OptiFineSize, cancellationToken))
            {
                throw new InvalidDataException(
                    "La copia administrada de OptiFine no superó la verificación SHA-1.");
            }
            File.Move(temporary, destinationPath, true);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Downloads the .sha1 file beside the artifact and takes its first whitespace-separated token.
    /// A file holding "&lt;hash&gt;  name.jar" yields just the hash. It throws if that token is
    /// absent or not 40 hex digits.
    /// </summary>
    private async Task<string> ReadRemoteSha1Async(string artifactUrl, CancellationToken cancellationToken)
    {
        using var response = await HttpsDownloads.GetAsync(
            _httpClient, artifactUrl + ".sha1", cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        // A null separator array makes Split break on any whitespace.
        var token = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (token is null || !Sha1Pattern.IsMatch(token))
        {
            throw new InvalidDataException("El repositorio Maven no publicó un SHA-1 válido para " + artifactUrl + ".");
        }
        return token;
    }

    /// <summary>
    /// Maps a group:artifact:version[:classifier] coordinate to a repository URL and relative path.
    /// For example, "net.minecraft:launchwrapper:1.12" becomes
    /// net/minecraft/launchwrapper/1.12/launchwrapper-1.12.jar under libraries.minecraft.net. A
    /// fourth part adds "-classifier" before .jar. Fewer than 3 or more than 4 parts, or any blank
    /// part, throws.
    /// </summary>
    private static MavenArtifact ResolveMavenArtifact(ForgeLibrary library)
    {
        var parts = library.Name.Split(':');
        if (parts.Length is < 3 or > 4 || parts.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("Coordenada Maven inválida en Forge: " + library.Name);
        }
        var groupPath = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        var classifier = parts.Length == 4 ? "-" + parts[3] : string.Empty;
        var fileName = $"{artifact}-{version}{classifier}.jar";
        var relativePath = $"{groupPath}/{artifact}/{version}/{fileName}";
        var repositoryUrl = string.IsNullOrWhiteSpace(library.Url)
            ? MinecraftLibrariesUrl
            : library.Url;
        // Old Forge maven addresses and plain-http hosts are rewritten to the HTTPS base URLs,
        // because HttpsDownloads rejects any non-HTTPS URL.
        if (repositoryUrl.StartsWith("http://files.minecraftforge.net/maven/", StringComparison.OrdinalIgnoreCase) ||
            repositoryUrl.StartsWith("https://files.minecraftforge.net/maven/", StringComparison.OrdinalIgnoreCase))
        {
            repositoryUrl = ForgeMavenUrl;
        }
        else if (repositoryUrl.StartsWith("http://maven.minecraftforge.net/", StringComparison.OrdinalIgnoreCase))
        {
            repositoryUrl = ForgeMavenUrl;
        }
        else if (repositoryUrl.StartsWith("http://libraries.minecraft.net/", StringComparison.OrdinalIgnoreCase))
        {
            repositoryUrl = MinecraftLibrariesUrl;
        }
        // Ensures a trailing slash so that concatenating the relative path does not merge it into
        // the host path.
        if (!repositoryUrl.EndsWith("/", StringComparison.Ordinal))
        {
            repositoryUrl += "/";
        }
        return new MavenArtifact(relativePath, repositoryUrl + relativePath);
    }

    private static string SafeCombine(string root, string relativePath)
    {
        // The appended separator stops a sibling folder such as "libraries2" from passing the
        // prefix test for "libraries".
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so any path that climbs out of root fails the
        // prefix check below.
        var value = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!value.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ruta Maven insegura: " + relativePath);
        }
        return value;
    }

    /// <summary>
    /// Deletion problems from IO or access errors are ignored, because cleanup must not hide the
    /// exception that triggered the finally block.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed record MavenArtifact(string RelativePath, string Url);

    /// <summary>
    /// Mirrors the parts of install_profile.json that are read. Defaults are non-null, so an absent
    /// section deserializes as empty values rather than null.
    /// </summary>
    private sealed class ForgeInstallProfile
    {
        public ForgeInstallTarget Install { get; set; } = new();
        public ForgeVersionInfo VersionInfo { get; set; } = new();
    }

    private sealed class ForgeInstallTarget
    {
        public string Target { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// filePath names the universal JAR entry inside the installer archive.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public string Minecraft { get; set; } = string.Empty;
    }

    private sealed class ForgeVersionInfo
    {
        public string Id { get; set; } = string.Empty;
        public string MainClass { get; set; } = string.Empty;
        public string MinecraftArguments { get; set; } = string.Empty;
        public List<ForgeLibrary> Libraries { get; set; } = [];
    }

    private sealed class ForgeLibrary
    {
        public string Name { get; set; } = string.Empty;
        public string? Url { get; set; }
        public List<string>? Checksums { get; set; }

        /// <summary>
        /// The profile spells this key "clientreq"; PrepareAsync skips a library only when it is
        /// false.
        /// </summary>
        [JsonPropertyName("clientreq")]
        public bool? ClientRequired { get; set; }
    }
}

/*
 * Downloads, checks and installs a private Java runtime for major version 8 or 21 under the app's
 * runtime folder on 64-bit Windows. PrepareAsync takes the release record for the version and
 * downloads its archive with the expected size and hash. It unpacks the archive into a throwaway
 * staging folder with path and size checks, confirms that key runtime files exist, then swaps the
 * result into the version's fixed directory. RuntimeDirectory and Executable compute the same
 * paths without installing, so callers can locate a runtime already in place.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Launching;
using TelleLor.Infrastructure.Minecraft;
using TelleLor.Infrastructure.Paths;
using System.IO.Compression;

namespace TelleLor.Infrastructure.Java;

public sealed class ManagedJavaRuntimeInstaller : IJavaRuntimeInstaller
{
    public const string RuntimeName = "temurin-8u504-b01-windows-x64";
    const string ArchiveRoot = "jdk8u504-b01-jre";
    const string Url = "https://github.com/adoptium/temurin8-binaries/releases/download/jdk8u504-b01/OpenJDK8U-jre_x64_windows_hotspot_8u504b01.zip";
    const string Sha256 = "82e2cdc6693737c5998445b31f69668fa0da77c7705121053f6508ac84961123";
    const long ArchiveBytes = 40_104_826;

    readonly AppPaths appPaths;
    readonly HttpClient http;

    /// <summary>
    /// Root is the single top folder inside the archive, Bytes the expected archive size, and Major
    /// is copied into the returned JavaRuntime.
    /// </summary>
    sealed record RuntimeRelease(string Name, string Root, string DownloadUrl, string Hash, long Bytes, int Major, string Description);

    /// <summary>
    /// Only 8 and 21 are known and any other value throws; RuntimeDirectory, Executable and
    /// PrepareAsync all go through here, so they reject the same inputs.
    /// </summary>
    static RuntimeRelease ReleaseFor(int major) => major switch
    {
        8 => new(RuntimeName, ArchiveRoot, Url, Sha256, ArchiveBytes, 8, "Eclipse Temurin 8u504"),
        21 => new(
            "temurin-21.0.12.1-1-windows-x64",
            "jdk-21.0.12.1+1-jre",
            "https://github.com/adoptium/temurin21-binaries/releases/download/jdk-21.0.12.1%2B1/OpenJDK21U-jre_x64_windows_hotspot_21.0.12.1_1.zip",
            "d35f31e712f0fcf6ac5a093edc90204fbff22f720ba3950bd09d331d5e621636",
            48_999_141,
            21,
            "Eclipse Temurin 21.0.12.1 LTS"),
        _ => throw new ArgumentOutOfRangeException(nameof(major)),
    };

    public ManagedJavaRuntimeInstaller(AppPaths paths, HttpClient httpClient) { appPaths = paths; http = httpClient; }

    public static string RuntimeDirectory(AppPaths paths, int major = 8) => Path.Combine(paths.Root, "runtime", ReleaseFor(major).Name);

    public static string Executable(AppPaths paths, int major = 8) => Path.Combine(RuntimeDirectory(paths, major), "bin", "java.exe");

    public async Task<JavaRuntime> PrepareAsync(IProgress<LaunchProgress>? progress, CancellationToken cancellationToken, int majorVersion = 8)
    {
        var release = ReleaseFor(majorVersion);
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitOperatingSystem)
            throw new LauncherException($"La preparación automática de Java requiere Windows de 64 bits. Selecciona un Java {majorVersion} compatible en Ajustes.");

        var runtimeRoot = Path.Combine(appPaths.Root, "runtime");
        Directory.CreateDirectory(runtimeRoot);
        // The lock file is opened with FileShare.None and held until the method returns, so a
        // second open of it while an install runs fails instead of letting two installs write into
        // runtime at once.
        await using var runtimeLock = new FileStream(Path.Combine(runtimeRoot, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var destination = RuntimeDirectory(appPaths, majorVersion);
        var archivePath = Path.Combine(runtimeRoot, release.Name + ".zip");
        progress?.Report(new("java-download", $"Preparando Java {majorVersion} para Spars…", 0));
        // Download progress fills only 0 to 0.08 of the overall bar: halfway through the
        // 40,104,826-byte Java 8 archive, bytes is 20,052,413, the fraction is .04 and the text
        // shows 19.1 / 38.2 MB.
        await new VerifiedDownloader(http).DownloadAsync(release.DownloadUrl, archivePath, null, release.Bytes, cancellationToken, expectedSha256: release.Hash,
            progress: (bytes, total) => progress?.Report(new("java-download", $"Descargando Java {majorVersion}: {bytes / 1048576.0:F1} / {release.Bytes / 1048576.0:F1} MB", .08 * bytes / release.Bytes)));

        // Each call unpacks into its own uniquely named ".prepare-" folder, so a failed or
        // cancelled extraction never touches the installed runtime.
        var staging = Path.Combine(runtimeRoot, ".prepare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        string? previous = null;
        try
        {
            progress?.Report(new("java-install", "Instalando Java para Spars…", .09));
            await Task.Run(() =>
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
                // Limits are checked before anything is written: more than 5000 entries, or more
                // than 419,430,400 bytes (400 MiB) summed from the entries' declared uncompressed
                // lengths, rejects the archive.
                if (zip.Entries.Count > 5000 || zip.Entries.Sum(e => e.Length) > 400L * 1024 * 1024) throw new InvalidDataException("El paquete de Java excede los límites esperados.");
                // The trailing separator makes the prefix test match only paths inside staging,
                // not a sibling folder whose name merely begins with the same text.
                var rootPrefix = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    var output = Path.GetFullPath(Path.Combine(staging, relative));
                    // An entry is refused if its resolved path leaves staging (for example "../x"
                    // resolves one level up), if its name holds a colon, or if its upper 16
                    // attribute bits carry the Unix symbolic-link file type 0xA000.
                    if (!output.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || relative.Contains(':') || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        throw new InvalidDataException("Ruta no permitida en el paquete de Java.");
                    // Names ending in '/' are directory entries; ExtractToFile is called without
                    // overwrite, so a repeated file name throws.
                    if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(output);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(output)!); entry.ExtractToFile(output); }
                }
            }, cancellationToken);

            var extracted = Path.Combine(staging, release.Root);
            // Java 8 runtimes carry lib/rt.jar while the Java 21 layout carries lib/modules, so
            // the third check depends on the major version.
            if (!File.Exists(Path.Combine(extracted, "bin", "java.exe")) || !File.Exists(Path.Combine(extracted, "bin", "server", "jvm.dll")) ||
                !File.Exists(Path.Combine(extracted, "lib", majorVersion == 8 ? "rt.jar" : "modules")))
                throw new InvalidDataException("La descarga no contiene el runtime Java esperado.");
            // Records the expected archive hash inside the new runtime folder before it is moved
            // into place.
            await File.WriteAllTextAsync(Path.Combine(extracted, ".spars-runtime-sha256"), release.Hash, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // An existing runtime is moved aside instead of deleted, so it can be restored if
            // moving the new one into place fails; once the new one stands, the old copy goes.
            if (Directory.Exists(destination))
            {
                previous = Path.Combine(runtimeRoot, release.Name + ".previous-" + Guid.NewGuid().ToString("N"));
                Directory.Move(destination, previous);
            }
            // If the move fails and nothing stands at destination, the old runtime is moved back
            // before the exception is rethrown.
            try { Directory.Move(extracted, destination); }
            catch { if (previous != null && !Directory.Exists(destination)) Directory.Move(previous, destination); throw; }
            // A failure to delete the old copy is ignored, since the new runtime is already in
            // place.
            if (previous != null)
                try { Directory.Delete(previous, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            progress?.Report(new("java-ready", $"Java {majorVersion} preparado automáticamente", .1));
            return new JavaRuntime(Path.Combine(destination, "bin", "java.exe"), release.Major, release.Description + " · administrado por Spars", 64);
        }
        finally
        {
            // Deletion is limited to a folder that resolves inside runtime and whose name begins
            // with ".prepare-", so only this call's staging folder is removed recursively; after a
            // successful move it is left empty of the runtime and is cleared here.
            var full = Path.GetFullPath(staging);
            if (full.StartsWith(Path.GetFullPath(runtimeRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith(".prepare-", StringComparison.Ordinal))
                try { Directory.Delete(full, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

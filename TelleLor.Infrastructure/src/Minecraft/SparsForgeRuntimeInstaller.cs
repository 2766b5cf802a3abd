using TelleLor.Application.Abstractions;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// Puts PolyPatcher for Forge 1.8.9 into the competitive instance's mods folder, from a local jar
/// when one is given, else from its official release.
/// </summary>
internal sealed class SparsForgeRuntimeInstaller(AppPaths paths, ILauncherLog log, string? localJar, VerifiedDownloader downloader)
{
    private const string FileName = "PolyPatcher-1.8.9-forge-1.10.2.jar";
    private const string ReleaseUrl = "https://github.com/Polyfrost/PolyPatcher/releases/download/1.10.2/" + FileName;

    public async Task PrepareAsync(string gameDirectory, CancellationToken cancellationToken)
    {
        var mods = Path.Combine(gameDirectory, "mods");
        Directory.CreateDirectory(mods);
        var destination = Path.Combine(mods, FileName);
        if (!string.IsNullOrWhiteSpace(localJar))
        {
            File.Copy(Path.GetFullPath(localJar), destination, overwrite: true);
            log.Info("PolyPatcher copiado desde " + localJar);
            return;
        }

        // Downloads land in the shared libraries folder first, so every instance reuses one copy.
        var cached = Path.Combine(paths.LibrariesDirectory, "org", "polyfrost", "polypatcher", FileName);
        await downloader.DownloadAsync(ReleaseUrl, cached, cancellationToken: cancellationToken);
        File.Copy(cached, destination, overwrite: true);
        log.Info("PolyPatcher preparado en " + destination);
    }
}

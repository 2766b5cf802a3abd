using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Launching;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Minecraft;

/// <summary>
/// Places the Spars Native client jar, which ships with the program, in the data folder and returns
/// the files it adds to the classpath.
/// </summary>
internal sealed class NativeClientInstaller
{
    private readonly AppPaths _paths;
    private readonly ILauncherLog _log;
    private readonly string _bundledJar;

    public NativeClientInstaller(AppPaths paths, VerifiedDownloader downloader, ILauncherLog log, string? bundledNativeClientJar)
    {
        // Nothing is downloaded: the jar comes with the program, next to the Java 21 bridge in the
        // application folder.
        _paths = paths;
        _log = log;
        _bundledJar = bundledNativeClientJar
            ?? Path.Combine(AppContext.BaseDirectory, "SparsNative", "tellelor-native.jar");
    }

    public Task<IReadOnlyList<string>> PrepareAsync(
        IProgress<LaunchProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new LaunchProgress("native", "Preparando Spars Native…", 0.39));
        var target = _paths.NativeClientJarFile;
        if (File.Exists(_bundledJar))
        {
            // The copy in the data folder is replaced only when it differs from the bundled one.
            if (!File.Exists(target) || !MinecraftInstaller.FilesHaveSameContent(_bundledJar, target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var temporary = target + $".{Guid.NewGuid():N}.part";
                try
                {
                    File.Copy(_bundledJar, temporary);
                    File.Move(temporary, target, overwrite: true);
                }
                finally
                {
                    File.Delete(temporary);
                }
                _log.Info("Spars Native copiado desde " + _bundledJar);
            }
        }
        else if (!File.Exists(target))
        {
            throw new LauncherException("Falta el cliente Spars Native. Reinstala TelleLor para recuperarlo.");
        }

        return Task.FromResult<IReadOnlyList<string>>([target]);
    }
}

using System.Text.Json;
using TelleLor.Domain.Settings;

namespace TelleLor.Infrastructure.Settings;

/// <summary>
/// Ajustes en settings.json; a missing file gives the defaults of a first start.
/// </summary>
public sealed class LauncherSettingsStore(string settingsFile)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(settingsFile))
        {
            return new LauncherSettings();
        }

        await using var stream = File.OpenRead(settingsFile);
        return await JsonSerializer.DeserializeAsync<LauncherSettings>(stream, JsonOptions, cancellationToken)
            ?? new LauncherSettings();
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsFile))!);
        // Written beside the file and moved over it, so a crash never leaves half a settings file.
        var temporary = settingsFile + $".{Guid.NewGuid():N}.part";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }
        File.Move(temporary, settingsFile, overwrite: true);
    }
}

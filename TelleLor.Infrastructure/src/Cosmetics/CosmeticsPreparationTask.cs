using System.Text.Json;
using TelleLor.Application.Abstractions;
using TelleLor.Domain.Launching;
using TelleLor.Domain.Sessions;
using TelleLor.Infrastructure.Paths;

namespace TelleLor.Infrastructure.Cosmetics;

/// <summary>
/// Syncs the player's cosmetics before each launch and writes the state file the game reads. The
/// development identity stays in the identity file, so the backend keeps one player per install.
/// </summary>
public sealed class CosmeticsPreparationTask(AppPaths paths, SparsBackendClient? backend, ILauncherLog log) : ILaunchPreparationTask
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public bool IsAvailable => backend is not null;

    public async Task PrepareAsync(GameSession session, IProgress<LaunchProgress>? progress, CancellationToken cancellationToken)
    {
        if (backend is null)
        {
            progress?.Report(new LaunchProgress("cosmetics", "Cosméticos omitidos: SPARS_BACKEND_URL no indica ningún backend."));
            return;
        }

        progress?.Report(new LaunchProgress("cosmetics", "Sincronizando cosméticos…"));
        try
        {
            var cosmetics = await SyncAsync(session.PlayerName, cancellationToken);
            progress?.Report(new LaunchProgress("cosmetics", $"Cosméticos listos: {cosmetics.Count(item => item.Equipped)} equipados."));
        }
        catch (Exception exception) when (SparsBackendClient.IsBackendFailure(exception, cancellationToken))
        {
            // The game starts without cosmetics rather than not at all.
            log.Error("No se pudieron sincronizar los cosméticos.", exception);
            progress?.Report(new LaunchProgress("cosmetics", "Cosméticos no disponibles; el juego se inicia sin ellos."));
        }
    }

    /// <summary>
    /// Reads the player's cosmetics from the backend and writes them to the state file.
    /// </summary>
    public async Task<IReadOnlyList<CosmeticSelection>> SyncAsync(string playerName, CancellationToken cancellationToken = default)
    {
        var token = await OpenSessionAsync(playerName, cancellationToken);
        var sync = await backend!.GetSyncAsync(token, cancellationToken);
        var cosmetics = sync.Cosmetics
            .Select(item => new CosmeticSelection(item.Id, item.Type, item.Name,
                sync.Equipped.Any(equipped => equipped.Type == item.Type && equipped.CosmeticId == item.Id)))
            .ToArray();
        Directory.CreateDirectory(paths.CosmeticsDirectory);
        await File.WriteAllTextAsync(
            paths.CosmeticsStateFile,
            JsonSerializer.Serialize(new { version = 1, player = playerName, cosmetics }, JsonOptions),
            cancellationToken);
        return cosmetics;
    }

    public async Task<IReadOnlyList<CosmeticSelection>> EquipAsync(string playerName, CosmeticSelection cosmetic, CancellationToken cancellationToken = default)
    {
        var token = await OpenSessionAsync(playerName, cancellationToken);
        await backend!.SetEquippedAsync(token, cosmetic.Type, cosmetic.Id, cancellationToken);
        return await SyncAsync(playerName, cancellationToken);
    }

    private async Task<string> OpenSessionAsync(string playerName, CancellationToken cancellationToken)
    {
        Guid installationId;
        if (File.Exists(paths.CosmeticsIdentityFile))
        {
            installationId = JsonSerializer.Deserialize<DevelopmentIdentity>(
                await File.ReadAllTextAsync(paths.CosmeticsIdentityFile, cancellationToken), JsonOptions)!.InstallationId;
        }
        else
        {
            installationId = Guid.NewGuid();
            Directory.CreateDirectory(paths.CosmeticsDirectory);
            await File.WriteAllTextAsync(paths.CosmeticsIdentityFile,
                JsonSerializer.Serialize(new DevelopmentIdentity(installationId), JsonOptions), cancellationToken);
        }
        return (await backend!.CreateDevelopmentSessionAsync(installationId, playerName, cancellationToken)).Token;
    }

    private sealed record DevelopmentIdentity(Guid InstallationId);
}

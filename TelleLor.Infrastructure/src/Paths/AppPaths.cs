/*
 * Lays out every file and directory the application keeps under one data root and can create those
 * directories. The root comes from the constructor argument, else from the TELLELOR_DATA_DIR
 * environment variable, else from a TelleLor folder under local application data. It is fixed once
 * as an absolute path. Every other path is built from it with Path.Combine. EnsureCreated makes
 * the directories, but no files, before other code writes into them.
 */
namespace TelleLor.Infrastructure.Paths;

public sealed class AppPaths
{
    /// <summary>
    /// A non-null argument wins even over the environment variable. Path.GetFullPath turns a
    /// relative root such as "data" into an absolute path against the current directory at
    /// construction. Changing that directory later does not move the root.
    /// </summary>
    public AppPaths(string? rootOverride = null) => Root = Path.GetFullPath(rootOverride ?? ResolveDefaultRoot());
    public string Root { get; }
    /// <summary>
    /// Each property below recombines its path on every read and never touches the disk, so it can
    /// name a location that does not exist yet.
    /// </summary>
    public string ConfigDirectory => Path.Combine(Root, "config");
    public string SettingsFile => Path.Combine(ConfigDirectory, "settings.json");
    public string AccountsDatabaseFile => Path.Combine(ConfigDirectory, "accounts.db");
    public string LogsDirectory => Path.Combine(Root, "logs");
    public string ClientDirectory => Path.Combine(Root, "client");
    public string NativeClientDirectory => Path.Combine(ClientDirectory, "native");
    public string NativeClientJarFile => Path.Combine(NativeClientDirectory, "tellelor-native.jar");
    public string ForgeClientDirectory => Path.Combine(ClientDirectory, "forge");
    public string ForgeInstallerDirectory => Path.Combine(ForgeClientDirectory, "installer");
    public string ManagedOptiFineJarFile => Path.Combine(ForgeClientDirectory, "OptiFine_1.8.9_HD_U_M5.jar");
    public string CosmeticsDirectory => Path.Combine(ClientDirectory, "cosmetics");
    public string CosmeticsAssetsDirectory => Path.Combine(CosmeticsDirectory, "assets");
    public string CosmeticsIdentityFile => Path.Combine(CosmeticsDirectory, "development-identity.json");
    public string CosmeticsStateFile => Path.Combine(CosmeticsDirectory, "state-v1.json");
    public string UpdatesDirectory => Path.Combine(Root, "updates");
    public string UpdateStagingDirectory => Path.Combine(UpdatesDirectory, "staging");
    public string UpdateTransactionsDirectory => Path.Combine(UpdatesDirectory, "transactions");
    public string UpdateStateFile => Path.Combine(UpdatesDirectory, "installed.json");
    public string UpdateJournalFile => Path.Combine(UpdatesDirectory, "pending-transaction.json");
    public string UpdateLockFile => Path.Combine(UpdatesDirectory, "update.lock");
    public string LauncherUpdatesDirectory => Path.Combine(UpdatesDirectory, "launcher");
    public string MinecraftDirectory => Path.Combine(Root, "minecraft");
    public string MinecraftSecurityDirectory => Path.Combine(MinecraftDirectory, "security");
    public string VersionsDirectory => Path.Combine(MinecraftDirectory, "versions");
    public string LibrariesDirectory => Path.Combine(MinecraftDirectory, "libraries");
    public string AssetsDirectory => Path.Combine(MinecraftDirectory, "assets");
    public string NativesDirectory => Path.Combine(MinecraftDirectory, "natives");
    public string InstancesDirectory => Path.Combine(MinecraftDirectory, "instances");
    public string GameProcessLockFile => Path.Combine(MinecraftDirectory, "game-process.lock");
    public string RunningGameStateFile => Path.Combine(MinecraftDirectory, "running-game.json");
    /// <summary>
    /// Directory.CreateDirectory also makes missing parents and does nothing for existing folders,
    /// so repeated calls are harmless. Only directories are created, so files such as the lock
    /// files and the settings file must be written by their owners.
    /// </summary>
    public void EnsureCreated() { foreach (var p in new[] { Root, ConfigDirectory, LogsDirectory, ClientDirectory, NativeClientDirectory, ForgeClientDirectory, ForgeInstallerDirectory, CosmeticsDirectory, CosmeticsAssetsDirectory, UpdatesDirectory, UpdateStagingDirectory, UpdateTransactionsDirectory, LauncherUpdatesDirectory, MinecraftDirectory, MinecraftSecurityDirectory, VersionsDirectory, LibrariesDirectory, AssetsDirectory, NativesDirectory, InstancesDirectory }) Directory.CreateDirectory(p); }
    /// <summary>
    /// A variable set to blank or whitespace, for example "  ", counts as unset and falls back to
    /// the local application data folder.
    /// </summary>
    private static string ResolveDefaultRoot() =>
        Environment.GetEnvironmentVariable("TELLELOR_DATA_DIR") is { } overridden && !string.IsNullOrWhiteSpace(overridden)
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleLor");
}

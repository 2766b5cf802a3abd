/*
 * Builds every launcher service once from one AppPaths. It creates the data folders, opens a file
 * log and makes a single HttpClient that the installer, runtime installer, compatibility preparer
 * and optional backend client all share. It then wires accounts, session factories, Java lookup,
 * installation, process start and cosmetics into a LaunchCoordinator. The premium authentication
 * service and the account repository are also each shared by more than one consumer. Dispose
 * releases the HttpClient and the premium service.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Application.Accounts;
using TelleLor.Application.Launching;
using TelleLor.Application.Sessions;
using TelleLor.Infrastructure.Accounts;
using TelleLor.Infrastructure.Authentication;
using TelleLor.Infrastructure.Cosmetics;
using TelleLor.Infrastructure.Diagnostics;
using TelleLor.Infrastructure.Java;
using TelleLor.Infrastructure.Logging;
using TelleLor.Infrastructure.Minecraft;
using TelleLor.Infrastructure.Paths;
using TelleLor.Infrastructure.Sessions;
using TelleLor.Infrastructure.Settings;
using TelleLor.Infrastructure.Updates;

namespace TelleLor.Desktop.Services;

/// <summary>
/// The launcher's services, joined once for the window and for each command. The backend named by
/// SPARS_BACKEND_URL, when set, serves cosmetics and diagnostics.
/// </summary>
public sealed class LauncherServices : IDisposable
{
    /// <summary>
    /// The account manager and the premium session factory share this instance, and it is kept as a
    /// field so that Dispose can release it.
    /// </summary>
    private readonly MicrosoftPremiumAuthenticationService _premium;

    private LauncherServices(AppPaths paths)
    {
        Paths = paths;
        // The folders must exist before the log, settings store and account database below open
        // files inside them.
        paths.EnsureCreated();
        var log = new FileLauncherLog(paths.LogsDirectory);
        Log = log;
        // Redirects are followed by HttpsDownloads, which checks every hop for HTTPS.
        HttpClient = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });
        Settings = new LauncherSettingsStore(paths.SettingsFile);
        _premium = new MicrosoftPremiumAuthenticationService(paths);
        // This one repository backs both AccountManager and the coordinator, so both see the same
        // stored accounts.
        var repository = new SqliteAccountRepository(paths.AccountsDatabaseFile);
        AccountManager = new AccountManager(repository, _premium);
        SessionResolver = new GameSessionResolver([new OfflineGameSessionFactory(), new PremiumGameSessionFactory(_premium)]);
        Installer = new MinecraftInstaller(paths, HttpClient, log);
        JavaLocator = new JavaLocator(paths);
        ProcessLauncher = new MinecraftProcessLauncher(paths, log);
        // An unset or empty variable leaves backend null for both cosmetics and diagnostics. A
        // value that is not an absolute URI makes the Uri constructor throw, and construction
        // fails.
        var backend = Environment.GetEnvironmentVariable("SPARS_BACKEND_URL") is { Length: > 0 } url
            ? new SparsBackendClient(HttpClient, new Uri(url))
            : null;
        // Cosmetics is exposed here and is also the coordinator's only preparation task, so both
        // use one instance.
        Cosmetics = new CosmeticsPreparationTask(paths, backend, log);
        Coordinator = new LaunchCoordinator(
            JavaLocator,
            new MinecraftMemoryAdvisor(),
            Installer,
            repository,
            SessionResolver,
            new Minecraft189LaunchPlanFactory(paths.CosmeticsStateFile),
            ProcessLauncher,
            log,
            [Cosmetics],
            new ManagedJavaRuntimeInstaller(paths, HttpClient),
            new MinecraftCompatibilityPreparer(paths, HttpClient));
        SelfUpdater = new SelfUpdater(paths, log);
        DiagnosticsReporter = new DiagnosticsReporter(backend, log);
        // This must follow DiagnosticsReporter, which it takes as input.
        UpdateDiagnostics = new UpdateDiagnostics(DiagnosticsReporter, paths);
    }

    public AppPaths Paths { get; }

    public HttpClient HttpClient { get; }

    public ILauncherLog Log { get; }

    public LauncherSettingsStore Settings { get; }

    public AccountManager AccountManager { get; }

    public IGameSessionResolver SessionResolver { get; }

    public IJavaLocator JavaLocator { get; }

    public MinecraftProcessLauncher ProcessLauncher { get; }

    public LaunchCoordinator Coordinator { get; }

    public MinecraftInstaller Installer { get; }

    public CosmeticsPreparationTask Cosmetics { get; }

    public SelfUpdater SelfUpdater { get; }

    public DiagnosticsReporter DiagnosticsReporter { get; }

    public UpdateDiagnostics UpdateDiagnostics { get; }

    /// <summary>
    /// A null folder means TELLELOR_DATA_DIR, else the per-user application data folder.
    /// </summary>
    public static LauncherServices Create(string? dataDirectory) => new(new AppPaths(dataDirectory));

    /// <summary>
    /// Only these two objects are released. Anything still holding HttpClient cannot send requests
    /// after this.
    /// </summary>
    public void Dispose()
    {
        _premium.Dispose();
        HttpClient.Dispose();
    }
}

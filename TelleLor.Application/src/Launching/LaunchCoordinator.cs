/*
 * Starts the game at version 1.8.9 while holding a launch reservation from the process launcher;
 * the reservation is disposed when the method returns or throws. The steps run in order: choose a
 * Java runtime, load the account, prepare game files and any compatibility changes, resolve a
 * session, run each extra preparation task, choose a memory limit, build a launch plan and start
 * it through the reservation. Progress goes to the optional sink at each stage, and the chosen
 * Java and the command line are logged.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Launching;

namespace TelleLor.Application.Launching;

public sealed class LaunchCoordinator
{
    private readonly IJavaLocator _javaLocator;
    private readonly IMinecraftMemoryAdvisor _memoryAdvisor;
    private readonly IMinecraftInstaller _installer;
    private readonly IAccountRepository _accounts;
    private readonly IGameSessionResolver _sessionResolver;
    private readonly IMinecraftLaunchPlanFactory _planFactory;
    private readonly IMinecraftProcessLauncher _processLauncher;
    private readonly ILauncherLog _log;
    /// <summary>
    /// Defaults to an empty array when none are given, so the preparation loop needs no null check.
    /// </summary>
    private readonly IReadOnlyList<ILaunchPreparationTask> _preparationTasks;
    private readonly IJavaRuntimeInstaller? _javaInstaller;
    private readonly IMinecraftCompatibilityPreparer? _compatibility;

    public LaunchCoordinator(
        IJavaLocator javaLocator,
        IMinecraftMemoryAdvisor memoryAdvisor,
        IMinecraftInstaller installer,
        IAccountRepository accounts,
        IGameSessionResolver sessionResolver,
        IMinecraftLaunchPlanFactory planFactory,
        IMinecraftProcessLauncher processLauncher,
        ILauncherLog log,
        IReadOnlyList<ILaunchPreparationTask>? preparationTasks = null,
        IJavaRuntimeInstaller? javaInstaller = null,
        IMinecraftCompatibilityPreparer? compatibility = null)
    {
        _javaLocator = javaLocator;
        _memoryAdvisor = memoryAdvisor;
        _installer = installer;
        _accounts = accounts;
        _sessionResolver = sessionResolver;
        _planFactory = planFactory;
        _processLauncher = processLauncher;
        _log = log;
        _preparationTasks = preparationTasks ?? Array.Empty<ILaunchPreparationTask>();
        _javaInstaller = javaInstaller;
        _compatibility = compatibility;
    }

    public async Task<RunningGame> LaunchAsync(
        LaunchMinecraftRequest request,
        IProgress<LaunchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The reservation is taken before the request is validated, so even an invalid request
        // waits for it.
        using (var reservation = await _processLauncher.ReserveLaunchAsync(cancellationToken))
        {
            // Only major versions 8 and 21 are accepted; any other value throws before Java is
            // searched for.
            if (request.JavaMajorVersion is not (8 or 21))
                throw new LauncherException("Selecciona Java 8 o Java 21 en Ajustes.");
            progress?.Report(new LaunchProgress("java", $"Comprobando Java {request.JavaMajorVersion}…", 0));
            var runtimes = await _javaLocator.FindAsync(request.ConfiguredJavaPath, cancellationToken);
            // The first choice is a located runtime with exactly the requested major version and a
            // 64-bit build.
            var java = runtimes.FirstOrDefault(runtime => runtime.MajorVersion == request.JavaMajorVersion && runtime.Is64Bit);
            // The installer is consulted only when no exact match was found, and it may also yield
            // nothing.
            if (java is null && _javaInstaller is not null)
                java = await _javaInstaller.PrepareAsync(progress, cancellationToken, request.JavaMajorVersion);
            // The last fallback accepts any located Java 8 regardless of bitness, but only when 8
            // was requested. For example, a request for 8 with only a 32-bit Java 8 found
            // proceeds, while a request for 21 with only a 32-bit Java 21 and no installer throws.
            java ??= runtimes.FirstOrDefault(runtime => request.JavaMajorVersion == 8 && runtime.MajorVersion == 8)
                ?? throw new LauncherException($"No se encontró Java {request.JavaMajorVersion} de 64 bits. Selecciona una instalación compatible en Ajustes.");
            _log.Info($"Java seleccionado: {java.Description}, {java.ArchitectureBits} bits ({java.ExecutablePath})");

            // The account is looked up only after Java is resolved, so a deleted account is
            // reported after the Java check and any install.
            var account = await _accounts.GetByIdAsync(request.AccountId, cancellationToken)
                ?? throw new LauncherException("La cuenta seleccionada ya no existe.");
            var prepared = await _installer.PrepareAsync("1.8.9", request.ClientVariant, request.OptiFineJarPath, progress, cancellationToken);
            // When present, the compatibility preparer can replace the prepared installation,
            // based on the chosen Java runtime.
            if (_compatibility is not null)
                prepared = await _compatibility.PrepareAsync(java, prepared, progress, cancellationToken);
            var session = await _sessionResolver.ResolveAsync(account, cancellationToken);
            // Tasks run one after another, in list order, each receiving the resolved session.
            foreach (var task in _preparationTasks)
                await task.PrepareAsync(session, progress, cancellationToken);

            // An explicit request value wins; otherwise the advisor's recommendation for the
            // chosen Java is used. For example, a null request and a recommendation of 2048 report
            // "2048 MB" to the sink.
            var maximumMemoryMb = request.MaximumMemoryMb ?? _memoryAdvisor.Recommend(java).MaximumMemoryMb;
            if (request.MaximumMemoryMb is null)
                progress?.Report(new LaunchProgress("memory", $"RAM automática: {maximumMemoryMb} MB"));
            var plan = _planFactory.Create(
                java,
                prepared,
                session,
                maximumMemoryMb,
                request.DevelopmentBenchmark,
                request.BenchmarkOptions);
            _log.Info("Iniciando: " + plan.DisplayCommand);
            progress?.Report(new LaunchProgress("launch", "Iniciando Minecraft 1.8.9…", 1));
            // The launch runs through the reservation inside the using block, so the reservation
            // is released only after this call completes.
            return await reservation.LaunchAsync(plan, cancellationToken);
        }
    }
}

/*
 * Checks how LaunchCoordinator picks a Java runtime, chooses memory and orders the preparation
 * steps. Create wires one LaunchRecorder into several constructor slots, so a single object
 * records the chosen Java, the memory, whether the advisor was asked and the release. FakeJava
 * holds the runtimes a search finds and, optionally, the runtime its installer returns. It is
 * passed as the installer only when withInstaller is true.
 */
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Application.Launching;
using TelleLor.Application.Sessions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Launching;
using TelleLor.Domain.Sessions;

namespace TelleLor.Tests.Application;

public sealed class LaunchCoordinatorTests
{
    /// <summary>
    /// Each runtime gives a path, a major version, a label and a last argument of 64 or 32, which
    /// the test names treat as bitness.
    /// </summary>
    private static readonly JavaRuntime Java8x64 = new("/jdk8/bin/java", 8, "Java 8", 64);
    private static readonly JavaRuntime Java8x86 = new("/jdk8-32/bin/java", 8, "Java 8", 32);
    private static readonly JavaRuntime Java21x86 = new("/jdk21-32/bin/java", 21, "Java 21", 32);
    /// <summary>
    /// Managed21 is only ever handed to FakeJava as the installer's result and never appears in a
    /// found list, so seeing it proves the installer ran.
    /// </summary>
    private static readonly JavaRuntime Managed21 = new("/managed/bin/java", 21, "Java 21", 64);

    private static (LaunchCoordinator Coordinator, LaunchRecorder Recorder, Guid AccountId) Create(
        FakeJava java, bool withInstaller = false, IReadOnlyList<ILaunchPreparationTask>? tasks = null, List<string>? steps = null)
    {
        var repository = new MemoryAccountRepository();
        var account = OfflineAccount.Create("Steve");
        repository.Accounts.Add(account);
        var recorder = new LaunchRecorder();
        // The steps list is shared with the fake session factory, so its "session" entry and the
        // tasks' entries land in one ordered list.
        var resolver = new GameSessionResolver([new FakeSessionFactory(AccountKind.Offline, steps: steps)]);
        var coordinator = new LaunchCoordinator(java, recorder, recorder, repository, resolver, recorder, recorder, recorder,
            tasks, withInstaller ? java : null);
        return (coordinator, recorder, account.Id);
    }

    [Fact]
    public async Task Only_Java_8_or_21_is_accepted_before_any_search()
    {
        var java = new FakeJava([Java8x64]);
        var (coordinator, recorder, id) = Create(java);

        // Major version 17 is refused. A SearchCalls count of 0 shows that the version check runs
        // before any search, and Released shows the recorder still sees a release on this failure.
        await Assert.ThrowsAsync<LauncherException>(() => coordinator.LaunchAsync(new LaunchMinecraftRequest(id, "", JavaMajorVersion: 17)));

        Assert.Equal(0, java.SearchCalls);
        Assert.True(recorder.Released);
    }

    [Fact]
    public async Task An_exact_64_bit_match_wins_over_the_installer()
    {
        // Both Java 8 runtimes are found and the request names no version. The 64-bit one is
        // chosen, and the installer is never called even though it is available.
        var java = new FakeJava([Java8x86, Java8x64], Managed21);
        var (coordinator, recorder, id) = Create(java, withInstaller: true);

        await coordinator.LaunchAsync(new LaunchMinecraftRequest(id, ""));

        Assert.Same(Java8x64, recorder.Java);
        Assert.Equal(0, java.InstallCalls);
    }

    [Fact]
    public async Task The_installer_runs_when_no_64_bit_match_exists()
    {
        // Only a 32-bit Java 21 is found, so the result is the installer's Managed21.
        var java = new FakeJava([Java21x86], Managed21);
        var (coordinator, recorder, id) = Create(java, withInstaller: true);

        await coordinator.LaunchAsync(new LaunchMinecraftRequest(id, "", JavaMajorVersion: 21));

        Assert.Same(Managed21, recorder.Java);
    }

    [Fact]
    public async Task Any_bitness_is_a_last_resort_for_Java_8_only()
    {
        // For Java 8, a lone 32-bit runtime is accepted. For Java 21 with no installer, the same
        // kind of runtime is refused.
        var (coordinator8, recorder8, id8) = Create(new FakeJava([Java8x86]));
        await coordinator8.LaunchAsync(new LaunchMinecraftRequest(id8, ""));
        Assert.Same(Java8x86, recorder8.Java);

        var (coordinator21, _, id21) = Create(new FakeJava([Java21x86]));
        await Assert.ThrowsAsync<LauncherException>(() => coordinator21.LaunchAsync(new LaunchMinecraftRequest(id21, "", JavaMajorVersion: 21)));
    }

    [Fact]
    public async Task An_explicit_memory_value_wins_over_the_advisor()
    {
        var (coordinator, recorder, id) = Create(new FakeJava([Java8x64]));

        await coordinator.LaunchAsync(new LaunchMinecraftRequest(id, "", MaximumMemoryMb: 1024));
        Assert.Equal(1024, recorder.MemoryMb);
        Assert.False(recorder.AdvisorAsked);

        await coordinator.LaunchAsync(new LaunchMinecraftRequest(id, ""));
        // With no memory value in the request, the recorder's advised value of 3072 is used.
        Assert.Equal(3072, recorder.MemoryMb);
    }

    [Fact]
    public async Task Preparation_tasks_run_in_order_after_the_session_exists()
    {
        var steps = new List<string>();
        var tasks = new[] { new RecordingTask("first", steps), new RecordingTask("second", steps) };
        var (coordinator, _, id) = Create(new FakeJava([Java8x64]), tasks: tasks, steps: steps);

        await coordinator.LaunchAsync(new LaunchMinecraftRequest(id, ""));

        // "session" comes first, so the tasks run only after the session factory was called, and
        // then in array order.
        Assert.Equal(["session", "first", "second"], steps);
    }

    private sealed class RecordingTask(string name, List<string> steps) : ILaunchPreparationTask
    {
        public Task PrepareAsync(GameSession session, IProgress<LaunchProgress>? progress, CancellationToken cancellationToken)
        {
            steps.Add(name);
            return Task.CompletedTask;
        }
    }
}

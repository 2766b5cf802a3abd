using System.Diagnostics;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Sessions;
using TelleLor.Infrastructure.Cosmetics;
using TelleLor.Infrastructure.Diagnostics;
using TelleLor.Infrastructure.Paths;
using TelleLor.Infrastructure.Updates;

namespace TelleLor.Tests.Infrastructure;

public sealed class UpdatesAndDiagnosticsTests : IDisposable
{
    /// <summary>
    /// The AppPaths root is a fresh temporary folder that Dispose deletes.
    /// </summary>
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("tellelor-updates-").FullName);
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_paths.Root, recursive: true);
    }

    /// <summary>
    /// An installed launcher in target and an update in updates/launcher/u1/files whose launcher
    /// script runs the given shell line.
    /// </summary>
    private (string Source, string Target, string Transaction) Prepare(string newLauncherLine)
    {
        var transaction = Path.Combine(_paths.LauncherUpdatesDirectory, "u1");
        var source = Directory.CreateDirectory(Path.Combine(transaction, "files")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(_paths.Root, "app")).FullName;
        File.WriteAllText(Path.Combine(target, "old.txt"), "old");
        // The installed launcher script only exits 0. The rollback test checks this exact content
        // comes back.
        File.WriteAllText(Path.Combine(target, "TelleLor.Desktop"), "#!/bin/sh\nexit 0\n");
        File.WriteAllText(Path.Combine(source, "new.txt"), "new");
        File.WriteAllText(Path.Combine(source, "TelleLor.Desktop"), "#!/bin/sh\n" + newLauncherLine + "\n");
        // The new launcher needs the execute bit so the restart can start it.
        File.SetUnixFileMode(Path.Combine(source, "TelleLor.Desktop"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (source, target, transaction);
    }

    /// <summary>
    /// Returns the id of a process that has already exited, so ApplyAsync has no running launcher
    /// to wait for.
    /// </summary>
    private static int EndedProcessId()
    {
        using var process = Process.Start("/bin/true")!;
        process.WaitForExit();
        return process.Id;
    }

    [Fact]
    public async Task The_apply_replaces_the_files_restarts_and_journals()
    {
        // The new launcher confirms the restart by writing to the file named in
        // SPARS_UPDATE_RESTART_READY.
        var (source, target, transaction) = Prepare("echo ready > \"$SPARS_UPDATE_RESTART_READY\"");
        var journal = Path.Combine(transaction, "apply.log");

        await LauncherUpdateTransaction.ApplyAsync(source, target, EndedProcessId(), "TelleLor.Desktop", true,
            Path.Combine(transaction, "restart.ready"), journal, null);

        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "new.txt")));
        // Files the update does not contain are kept, not removed.
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Contains("copiado new.txt", File.ReadAllText(journal));
        // The journal is written in Spanish, and its last line marks a completed update.
        Assert.EndsWith("actualización completada", File.ReadAllLines(journal).Last());
    }

    [Fact]
    public async Task An_unconfirmed_restart_rolls_back()
    {
        // This launcher never confirms readiness. With a one-second wait, ApplyAsync throws
        // TimeoutException and restores the previous files.
        var (source, target, transaction) = Prepare("sleep 30");
        var journal = Path.Combine(transaction, "apply.log");

        await Assert.ThrowsAsync<TimeoutException>(() => LauncherUpdateTransaction.ApplyAsync(source, target, EndedProcessId(),
            "TelleLor.Desktop", true, Path.Combine(transaction, "restart.ready"), journal, null, TimeSpan.FromSeconds(1)));

        // The rollback removes added files and puts replaced ones back byte for byte.
        Assert.False(File.Exists(Path.Combine(target, "new.txt")));
        Assert.Equal("#!/bin/sh\nexit 0\n", File.ReadAllText(Path.Combine(target, "TelleLor.Desktop")));
        Assert.EndsWith("versión anterior restaurada", File.ReadAllLines(journal).Last());
    }

    [Fact]
    public async Task A_report_the_backend_missed_is_sent_sanitized_at_the_next_start()
    {
        // Nothing listens at the free address, so the report cannot be sent and is left as a
        // *.report.json file.
        var unreachable = new DiagnosticsReporter(new SparsBackendClient(_http, LoopbackServer.FreeAddress()), new LaunchRecorder());
        await new UpdateDiagnostics(unreachable, _paths).ReportEventAsync("launcher_update_failure", 1, [@"C:\Users\bob\TelleLor"]);
        Assert.Single(Directory.GetFiles(_paths.LauncherUpdatesDirectory, "*.report.json"));

        using var server = new LoopbackServer((_, _, _) => (200, "{\"received\":1}"));
        var reporter = new DiagnosticsReporter(new SparsBackendClient(_http, server.Address), new LaunchRecorder());
        await new UpdateDiagnostics(reporter, _paths).ReportPendingFailuresAsync();

        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/diagnostics", path);
        // The user folder is redacted. Backslashes appear doubled because the body is JSON.
        Assert.Contains(@"\\Users\\[redacted]\\TelleLor", body);
        // A pending report that was delivered is deleted.
        Assert.Empty(Directory.GetFiles(_paths.LauncherUpdatesDirectory, "*.report.json"));
    }

    [Fact]
    public async Task Nothing_is_sent_while_diagnostics_are_off()
    {
        // Neither a pending report from the update helper nor a fresh event may reach the server
        // while Enabled is false.
        await LauncherUpdateDiagnostics.ReportFromHelperAsync(
            Path.Combine(_paths.LauncherUpdatesDirectory, "u1", "files"), "0.12.0", "launcher_update_failure", 1, ["fallo"]);
        using var server = new LoopbackServer((_, _, _) => (200, "{\"received\":1}"));
        var reporter = new DiagnosticsReporter(new SparsBackendClient(_http, server.Address), new LaunchRecorder()) { Enabled = false };

        await new UpdateDiagnostics(reporter, _paths).ReportPendingFailuresAsync();
        await new UpdateDiagnostics(reporter, _paths).ReportEventAsync("launcher_update_failure", 1, ["fallo"]);

        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task A_sync_writes_the_cosmetics_state_for_the_game()
    {
        // The dev session endpoint hands out a token, and every other path answers with the
        // cosmetics sync.
        using var server = new LoopbackServer((_, path, _) => path == "/api/v1/dev/sessions"
            ? (200, "{\"token\":\"t-1\"}")
            : (200, "{\"cosmetics\":[{\"id\":\"capa-aurora\",\"type\":\"cape\",\"name\":\"Capa Aurora\"},{\"id\":\"alas\",\"type\":\"wings\",\"name\":\"Alas\"}],"
                    + "\"equipped\":[{\"type\":\"cape\",\"cosmeticId\":\"capa-aurora\"}]}"));
        var task = new CosmeticsPreparationTask(_paths, new SparsBackendClient(_http, server.Address), new LaunchRecorder());

        await task.PrepareAsync(new GameSession(OfflineAccount.Create("Steve"), "Steve", "uuid", "0", "legacy"), null, default);

        var state = File.ReadAllText(_paths.CosmeticsStateFile);
        // Every owned cosmetic is written by id, and the one in the equipped list is marked true.
        Assert.Contains("\"id\": \"capa-aurora\"", state);
        Assert.Contains("\"equipped\": true", state);
        Assert.True(File.Exists(_paths.CosmeticsIdentityFile));
    }
}

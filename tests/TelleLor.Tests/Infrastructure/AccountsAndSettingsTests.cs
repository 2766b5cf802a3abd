using TelleLor.Domain.Accounts;
using TelleLor.Domain.Settings;
using TelleLor.Infrastructure.Accounts;
using TelleLor.Infrastructure.Sessions;
using TelleLor.Infrastructure.Settings;

namespace TelleLor.Tests.Infrastructure;

public sealed class AccountsAndSettingsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("tellelor-store-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Both_kinds_of_account_and_the_active_one_survive_a_reopen()
    {
        var file = Path.Combine(_directory, "config", "accounts.db");
        var first = new SqliteAccountRepository(file);
        await first.InitializeAsync();
        var offline = OfflineAccount.Create("Steve");
        await first.AddAsync(offline);
        var premium = await first.UpsertPremiumAsync(PremiumAccount.Create("Alex", Guid.NewGuid().ToString(), "ms-1"));
        await first.SetActiveAsync(premium.Id);
        // A second sign-in of the same Microsoft identity keeps the stored id.
        var again = await first.UpsertPremiumAsync(PremiumAccount.Create("Alex_2", premium.MinecraftUuid, "ms-1"));

        var reopened = new SqliteAccountRepository(file);
        await reopened.InitializeAsync();

        Assert.Equal(premium.Id, again.Id);
        Assert.Equal<LauncherAccount>([offline, again], await reopened.GetAllAsync());
        Assert.Equal(again, await reopened.GetActiveAsync());
    }

    [Fact]
    public async Task Settings_start_at_the_defaults_and_round_trip()
    {
        var store = new LauncherSettingsStore(Path.Combine(_directory, "config", "settings.json"));
        Assert.Equal(new LauncherSettings(), await store.LoadAsync());

        var changed = new LauncherSettings { JavaPath = "/opt/java8", PreferredJavaMajor = 21, AutomaticMemory = false, MaximumMemoryMb = 3072, SendDiagnostics = false };
        await store.SaveAsync(changed);

        Assert.Equal(changed, await store.LoadAsync());
    }

    [Fact]
    public async Task The_offline_session_uses_the_name_based_uuid()
    {
        var session = await new OfflineGameSessionFactory().CreateAsync(OfflineAccount.Create("Notch"));

        Assert.Equal("b50ad385-829d-3141-a216-7e7d7539ba7f", session.Uuid);
        Assert.Equal("legacy", session.UserType);
    }
}

/*
 * Checks AccountManager against an in-memory repository and, where premium sign-in is involved, a
 * fake premium service. Each test builds its own repository, so no accounts carry over from one
 * test to the next.
 */
using TelleLor.Application.Accounts;
using TelleLor.Domain.Accounts;

namespace TelleLor.Tests.Application;

public sealed class AccountManagerTests
{
    [Fact]
    public async Task A_new_offline_account_becomes_active()
    {
        var repository = new MemoryAccountRepository();
        var manager = new AccountManager(repository);

        var account = await manager.AddOfflineAsync("Steve_01");

        Assert.Equal(account, await manager.GetActiveAsync());
    }

    [Fact]
    public async Task A_premium_account_is_not_renamed_as_offline()
    {
        var repository = new MemoryAccountRepository();
        var premium = PremiumAccount.Create("Alex", Guid.NewGuid().ToString(), "ms-1");
        // The premium account is added straight to the repository and not through the manager, so
        // the rename is tried on an account the manager did not create.
        repository.Accounts.Add(premium);

        await Assert.ThrowsAsync<InvalidOperationException>(() => new AccountManager(repository).RenameOfflineAsync(premium.Id, "Alex2"));
        // Assert.Same shows that the stored instance is still there and has not been swapped for a
        // renamed copy.
        Assert.Same(premium, repository.Accounts.Single());
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public async Task A_failed_save_after_sign_in_signs_out_only_a_new_identity(bool alreadyStored, int expectedSignOuts)
    {
        var repository = new MemoryAccountRepository();
        var verified = PremiumAccount.Create("Alex", Guid.NewGuid().ToString(), "ms-1");
        // When alreadyStored is true, an account with the same Minecraft UUID and "ms-1" is stored
        // first, so the verified identity is not new. The test then expects zero sign-outs, and
        // one sign-out when nothing was stored.
        if (alreadyStored) repository.Accounts.Add(PremiumAccount.Create("Alex", verified.MinecraftUuid, "ms-1"));
        // Every premium save now fails, and the test expects SignInPremiumAsync to end in
        // IOException.
        repository.FailPremiumSave = true;
        var premium = new FakePremiumService(verified);

        await Assert.ThrowsAsync<IOException>(() => new AccountManager(repository, premium).SignInPremiumAsync());

        Assert.Equal(expectedSignOuts, premium.SignedOut.Count);
    }

    [Fact]
    public async Task Deleting_a_premium_account_without_the_sign_in_service_is_refused()
    {
        var repository = new MemoryAccountRepository();
        var premium = PremiumAccount.Create("Alex", Guid.NewGuid().ToString(), "ms-1");
        repository.Accounts.Add(premium);

        // This manager is built without a premium service, so the delete throws and the account
        // stays in the repository.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new AccountManager(repository).DeleteAsync(premium.Id));
        Assert.Single(repository.Accounts);
    }
}

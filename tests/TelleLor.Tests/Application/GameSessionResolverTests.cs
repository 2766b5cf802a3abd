/*
 * Checks that GameSessionResolver refuses two factories for the same account kind as soon as it is
 * built. It also checks that resolving fails when the fake factory was set up with a second,
 * different kind.
 */
using TelleLor.Application.Sessions;
using TelleLor.Domain.Accounts;

namespace TelleLor.Tests.Application;

public sealed class GameSessionResolverTests
{
    [Fact]
    public void Two_factories_for_one_kind_are_refused()
    {
        Assert.Throws<ArgumentException>(() => new GameSessionResolver(
            [new FakeSessionFactory(AccountKind.Offline), new FakeSessionFactory(AccountKind.Offline)]));
    }

    [Fact]
    public async Task A_factory_answering_with_another_kind_is_refused()
    {
        var resolver = new GameSessionResolver([new FakeSessionFactory(AccountKind.Offline, AccountKind.Premium)]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync(OfflineAccount.Create("Steve")));
    }
}

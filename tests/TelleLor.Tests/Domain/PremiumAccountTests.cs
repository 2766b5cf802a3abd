using TelleLor.Domain.Accounts;

namespace TelleLor.Tests.Domain;

public sealed class PremiumAccountTests
{
    [Fact]
    public void A_dashed_uppercase_uuid_is_normalised()
    {
        var account = PremiumAccount.Create("Alex", "069A79F4-44E9-4726-A5BE-FCA90E38AAF5", "ms-1");

        Assert.Equal("069a79f444e94726a5befca90e38aaf5", account.MinecraftUuid);
    }

    [Fact]
    public void An_invalid_uuid_is_refused()
    {
        Assert.Throws<ArgumentException>(() => PremiumAccount.Create("Alex", "zz9a79f444e94726a5befca90e38aaf5", "ms-1"));
    }
}

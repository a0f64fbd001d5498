using Jalvolor.Vpn.Shared;

namespace Jalvolor.Vpn.Shared.Tests;

public class VpnSharedTests
{
    static VpnConfig Config() => new()
    {
        VpnKey = "net", UserId = Guid.NewGuid(), AccessTicket = "ticket",
        Tuntap = new VpnTuntap { Name = "vpn0", IP = "10.8.0.2", PrefixLength = 24, ExitNodeIp = "10.8.0.1", DnsServers = ["1.1.1.1", " "] }
    };

    [Fact]
    public void ValidatorAcceptsTicketOrMasterCredentials()
    {
        VpnConfigValidator.Validate(Config());
        var master = Config(); master.AccessTicket = ""; master.VpnMasterKey = "k"; master.VpnMasterPassword = "p";
        VpnConfigValidator.Validate(master);
        master.VpnMasterPassword = "";
        Assert.Contains("access ticket", Assert.Throws<ArgumentException>(() => VpnConfigValidator.Validate(master)).Message);
        var anonymous = Config(); anonymous.UserId = Guid.Empty;
        Assert.Throws<ArgumentException>(() => VpnConfigValidator.Validate(anonymous));
    }

    [Theory]
    [InlineData("0.0.0.0", 24, "vpn0", "", "")]
    [InlineData("fd00::2", 24, "vpn0", "", "")]
    [InlineData("10.8.0.2", 33, "vpn0", "", "")]
    [InlineData("10.8.0.2", 24, " ", "", "")]
    [InlineData("10.8.0.2", 24, "vpn0", "10.8.0.2", "")]
    [InlineData("10.8.0.2", 24, "vpn0", "", "2001:4860:4860::8888")]
    public void ValidatorRejectsBadTuntap(string ip, byte prefix, string name, string exit, string dns)
    {
        var tuntap = new VpnTuntap { IP = ip, PrefixLength = prefix, Name = name, ExitNodeIp = exit, DnsServers = [dns] };
        Assert.Throws<ArgumentException>(() => VpnConfigValidator.Validate(tuntap));
    }

    [Fact]
    public void EncryptionRoundTripsWithFreshIv()
    {
        var first = EncryptionHelper.Encrypt("şifre ✓ secret", "pw");
        var second = EncryptionHelper.Encrypt("şifre ✓ secret", "pw");
        Assert.NotEqual(first, second);
        Assert.Equal(16 + 32, Convert.FromBase64String(first).Length);
        Assert.Equal("şifre ✓ secret", EncryptionHelper.Decrypt(first, "pw"));
        Assert.Equal("şifre ✓ secret", EncryptionHelper.Decrypt(second, "pw"));
    }
}

using System.Buffers.Binary;
using System.Net;
using aldalix.libs;

namespace aldalix.libs.Tests;

public class AldalixLibsTests
{
    [Fact]
    public void IdentityPersistsSignsAndMatchesItsCertificate()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "keys", "identity.pem");
            using var created = AldalixIdentity.LoadOrCreate(path);
            using var loaded = AldalixIdentity.LoadOrCreate(path);
            Assert.Equal(created.Id, loaded.Id);
            Assert.True(AldalixIdentity.IsId(created.Id));
            if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
            var signature = loaded.Sign("hello"u8);
            Assert.True(AldalixIdentity.Verify(created.PublicKey, "hello"u8, signature));
            Assert.False(AldalixIdentity.Verify(created.PublicKey, "hellO"u8, signature));
            Assert.True(AldalixIdentity.CertificateMatches(created.Certificate, created.Id));
            Assert.True(AldalixIdentity.CertificateHasFingerprint(created.Certificate, created.Fingerprint.ToUpperInvariant()));
            File.WriteAllText(path, "not a key");
            using var replaced = AldalixIdentity.LoadOrCreate(path);
            Assert.NotEqual(created.Id, replaced.Id);
        }
        finally { dir.Delete(true); }
    }

    [Theory]
    [InlineData(SecureCipher.Aes256Gcm)]
    [InlineData(SecureCipher.ChaCha20Poly1305)]
    public void SecureSessionRoundTripsAndRejectsReplayAndTampering(SecureCipher cipher)
    {
        var (a, b) = SecureSession.CreateUnauthenticatedPair(cipher);
        using (a) using (b)
        {
            var packet = a.Encode([1, 2, 3]);
            Assert.Equal(SecureSession.Overhead + 3, packet.Length);
            Assert.Equal(new byte[] { 1, 2, 3 }, b.Decode(packet).ToArray());
            Assert.Throws<InvalidOperationException>(() => b.Decode(packet));
            var tampered = a.Encode([4]); tampered[^1] ^= 1;
            Assert.Throws<InvalidOperationException>(() => b.Decode(tampered));
            // Out of order within the window is fine.
            var late = a.Encode([5]); var early = a.Encode([6]);
            Assert.Equal(6, b.Decode(early).Span[0]);
            Assert.Equal(5, b.Decode(late).Span[0]);
            Assert.Equal(9, ((ICrypto)a).Decode(b.Encode([9])).Span[0]);
            Assert.Null(b.HandleLateConfirm([(byte)SessionMessage.Confirm, 0]));
        }
    }

    [Fact]
    public void SecureSessionFollowsPastAnEpochWhoseOnlyDatagramWasLost()
    {
        var (a, b) = SecureSession.CreateUnauthenticatedPair();
        var interval = SecureSession.RekeyInterval;
        // Every send ratchets, as after a quiet spell longer than the interval.
        SecureSession.RekeyInterval = TimeSpan.Zero;
        using (a) using (b)
        {
            try
            {
                a.Encode([1]); // lost
                Assert.Equal(2, b.Decode(a.Encode([2])).Span[0]);
            }
            finally { SecureSession.RekeyInterval = interval; }
        }
    }

    static byte[] Ipv6(byte next, byte[] payload, string source = "2001:db8::1", string destination = "2001:db8::2")
    {
        var packet = new byte[40 + payload.Length];
        packet[0] = 0x60; packet[6] = next; packet[7] = 64;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)payload.Length);
        IPAddress.Parse(source).GetAddressBytes().CopyTo(packet, 8);
        IPAddress.Parse(destination).GetAddressBytes().CopyTo(packet, 24);
        payload.CopyTo(packet, 40);
        return packet;
    }

    static ushort TcpChecksum(byte[] packet)
    {
        uint sum = 6 + (uint)(packet.Length - 40);
        for (var i = 8; i < packet.Length; i += 2) sum += (uint)(packet[i] << 8 | (i + 1 < packet.Length ? packet[i + 1] : 0));
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    [Fact]
    public void Ipv6MssClampAndIcmpErrors()
    {
        var tcp = new byte[24];
        tcp[12] = 6 << 4; tcp[13] = 0x02; // SYN, 24-byte header
        tcp[20] = 2; tcp[21] = 4; BinaryPrimitives.WriteUInt16BigEndian(tcp.AsSpan(22), 1460);
        var syn = Ipv6(6, tcp);
        BinaryPrimitives.WriteUInt16BigEndian(syn.AsSpan(56), TcpChecksum(syn));
        Assert.Equal(0, Ipv6Packet.Find(syn));
        Assert.Equal(4, Ipv6Packet.Find([.. BitConverter.GetBytes(syn.Length), .. syn]));
        Assert.True(Ipv6Packet.ClampMss(syn, Ipv6Packet.MaxTcpMss(1472)));
        Assert.Equal(1412, BinaryPrimitives.ReadUInt16BigEndian(syn.AsSpan(62)));
        Assert.Equal(0, TcpChecksum(syn)); // the incremental update left a valid checksum
        Assert.False(Ipv6Packet.ClampMss(syn, 1440));

        var tooBig = Ipv6Packet.BuildPacketTooBig(syn, 1280);
        Assert.True(Ipv6Packet.IcmpChecksumValid(tooBig));
        Assert.Equal((2, 1280u), (tooBig[40], BinaryPrimitives.ReadUInt32BigEndian(tooBig.AsSpan(44))));
        Assert.Equal(syn.AsSpan(8, 16).ToArray(), tooBig.AsSpan(24, 16).ToArray());
        Assert.True(Ipv6Packet.IcmpChecksumValid(Ipv6Packet.BuildDestinationUnreachable(Ipv6(17, new byte[2000]), 4)));
        Assert.Equal(1280, Ipv6Packet.BuildDestinationUnreachable(Ipv6(17, new byte[2000]))!.Length);
        Assert.Null(Ipv6Packet.BuildPacketTooBig(Ipv6(17, [0], destination: "ff02::1"), 1280));
        Assert.Null(Ipv6Packet.BuildPacketTooBig(tooBig, 1280)); // no error about an error
    }

    [Fact]
    public void NetworkValuesCompareByPrefix()
    {
        Assert.True(new aldalix.libs.IPNetwork(IPAddress.Parse("192.168.1.77"), 24).Equals(new aldalix.libs.IPNetwork(IPAddress.Parse("192.168.1.0"), 24)));
        Assert.False(new aldalix.libs.IPNetwork(IPAddress.Parse("192.168.1.200"), 25).Equals(new aldalix.libs.IPNetwork(IPAddress.Parse("192.168.1.0"), 25)));
        Assert.Equal(0xC0A80100u, new aldalix.libs.IPNetwork(IPAddress.Parse("192.168.1.77"), 24).ToValue());
        Assert.Equal(IPAddress.Parse("10.0.0.0"), NetworkHelper.ToIP(NetworkHelper.ToNetworkValue(IPAddress.Parse("10.1.2.3"), 8)));
        Assert.Equal(0u, NetworkHelper.ToPrefixValue(0));
    }
}

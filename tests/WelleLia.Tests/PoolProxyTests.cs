using System.Security.Cryptography;
using System.Text;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools;
using Pool = ControlServer.Pool;

namespace WelleLia.Tests;

/// <summary>Proxy backends (HTTP 6, SOCKS5 7, Shadowsocks 16) serve pool streams to a loopback echo service.</summary>
[Collection("client")]
public class PoolProxyTests(ClientSession session)
{
    [Theory(Timeout = 60000)]
    [InlineData(6)]
    [InlineData(7)]
    [InlineData(16)]
    public async Task Pool_proxy_backend_carries_a_stream_to_the_destination(int protocol)
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        await using var pool = new Pool(server.BackendSessionId, protocol, BackendTargetKind.ProxyEgress, 0);
        var started = BackendTests.Status(await server.SendBackendCommandAsync("StartPoolBackendV1", pool.Start(protocol, new
        {
            UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-proxy-" + protocol, BasicAuthenticationPassword = "ss-secret",
            ProtocolType = protocol switch { 6 => "proxyhttp", 7 => "proxysocks", _ => "proxyshadowsocks" },
        }), TimeSpan.FromSeconds(20)));
        Assert.True(started["dataPlaneReady"]!.GetValue<bool>(), started.ToJsonString());
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health == BackendHealth.Healthy, TimeSpan.FromSeconds(20));

        int echo = session.Echo;
        var token = timeout.Token;
        await using (var stream = await pool.OpenAsync(token))
        {
            var reply = protocol switch
            {
                6 => await HttpConnectAsync(stream, echo, token),
                7 => await Socks5Async(stream, echo, token),
                _ => await ShadowsocksAsync(stream, echo, token),
            };
            Assert.Equal("echo!", reply);
        }
        BackendTests.Status(await server.SendBackendCommandAsync("StopPoolBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = pool.Identity }, TimeSpan.FromSeconds(15)));
    }

    private static async Task<string> RoundTripAsync(Stream stream, CancellationToken token)
    {
        await stream.WriteAsync("echo!"u8.ToArray(), token);
        var buffer = new byte[5];
        await stream.ReadExactlyAsync(buffer, token);
        return Encoding.ASCII.GetString(buffer);
    }

    private static async Task<string> HttpConnectAsync(Stream stream, int echo, CancellationToken token)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{echo} HTTP/1.1\r\nHost: 127.0.0.1:{echo}\r\n\r\n"), token);
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, token) == 1) head.Append((char)one[0]);
        Assert.StartsWith("HTTP/1.1 200", head.ToString());
        return await RoundTripAsync(stream, token);
    }

    private static async Task<string> Socks5Async(Stream stream, int echo, CancellationToken token)
    {
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, token);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, token);
        Assert.Equal(new byte[] { 5, 0 }, choice);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo }, token);
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply, token);
        Assert.Equal(0, reply[1]);
        return await RoundTripAsync(stream, token);
    }

    /// <summary>Shadowsocks AEAD (chacha20-ietf-poly1305): the target address leads the first sealed chunk.</summary>
    private static async Task<string> ShadowsocksAsync(Stream stream, int echo, CancellationToken token)
    {
        var key = new byte[32];
        var block = MD5.HashData("ss-secret"u8);
        block.CopyTo(key, 0);
        MD5.HashData([.. block, .. "ss-secret"u8.ToArray()]).CopyTo(key, 16);
        byte[] SubKey(byte[] salt) => HKDF.DeriveKey(HashAlgorithmName.SHA1, key, 32, salt, "ss-subkey"u8.ToArray());
        static void Next(byte[] nonce) { for (int i = 0; i < 12 && ++nonce[i] == 0; i++) { } }

        var salt = RandomNumberGenerator.GetBytes(32);
        using var seal = new ChaCha20Poly1305(SubKey(salt));
        var nonce = new byte[12];
        byte[] payload = [1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo, .. "echo!"u8.ToArray()];
        var frame = new byte[2 + 16 + payload.Length + 16];
        seal.Encrypt(nonce, new byte[] { 0, (byte)payload.Length }, frame.AsSpan(0, 2), frame.AsSpan(2, 16)); Next(nonce);
        seal.Encrypt(nonce, payload, frame.AsSpan(18, payload.Length), frame.AsSpan(18 + payload.Length, 16));
        await stream.WriteAsync(salt.Concat(frame).ToArray(), token);

        var replySalt = new byte[32];
        await stream.ReadExactlyAsync(replySalt, token);
        using var open = new ChaCha20Poly1305(SubKey(replySalt));
        var replyNonce = new byte[12];
        var sealedLength = new byte[18];
        await stream.ReadExactlyAsync(sealedLength, token);
        var length = new byte[2];
        open.Decrypt(replyNonce, sealedLength.AsSpan(0, 2), sealedLength.AsSpan(2), length); Next(replyNonce);
        var sealedData = new byte[length[1] + 16];
        await stream.ReadExactlyAsync(sealedData, token);
        var data = new byte[length[1]];
        open.Decrypt(replyNonce, sealedData.AsSpan(0, data.Length), sealedData.AsSpan(data.Length), data);
        return Encoding.ASCII.GetString(data);
    }
}

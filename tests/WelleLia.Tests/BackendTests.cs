using System.Text.Json.Nodes;
using ControlServer;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools;
using Jalvolor.TunnelPools.Transport;

namespace WelleLia.Tests;

/// <summary>Tunnel backends the control server prepares, probes and stops through the control connection.</summary>
[Collection("client")]
public class BackendTests(ClientSession session)
{
    internal static JsonNode Status(JsonNode result)
    {
        Assert.True(result["status"]!.GetValue<int>() == (int)V3ResultStatus.Completed, result.ToJsonString());
        return JsonNode.Parse(Convert.FromBase64String(result["body"]!.GetValue<string>()))!;
    }

    [Fact(Timeout = 60000)]
    public async Task Backend_is_prepared_probed_and_stopped()
    {
        var server = session.Server;
        int echo = session.Echo;
        {
            var identity = new TunnelBackendIdentity
            {
                SessionId = server.BackendSessionId, TunnelId = Guid.NewGuid(), BackendId = Guid.NewGuid(),
                Generation = Guid.NewGuid(), Epoch = 1, PoolVersion = 1,
            };
            var timeout = TimeSpan.FromSeconds(10);
            var prepared = Status(await server.SendBackendCommandAsync("PrepareTunnelBackendV1", new PrepareTunnelBackend
            {
                ContractVersion = 1, Identity = identity, Transport = TunnelBackendTransport.Tcp, LocalHost = "127.0.0.1", LocalPort = echo,
            }, timeout));
            Assert.Equal("prepared", prepared["state"]!.GetValue<string>());

            var probed = Status(await server.SendBackendCommandAsync("ProbeTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.True(probed["localTcpReachable"]!.GetValue<bool>());

            var stopped = Status(await server.SendBackendCommandAsync("StopTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.Equal("stopped", stopped["state"]!.GetValue<string>());
            var afterStop = Status(await server.SendBackendCommandAsync("ProbeTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.Equal("stopped", afterStop["state"]!.GetValue<string>());

            // A command naming another control session is refused.
            var foreign = await server.SendBackendCommandAsync("PrepareTunnelBackendV1", new PrepareTunnelBackend
            {
                ContractVersion = 1, Identity = identity with { SessionId = Guid.NewGuid() }, Transport = TunnelBackendTransport.Tcp, LocalHost = "127.0.0.1", LocalPort = echo,
            }, timeout);
            Assert.Equal((int)V3ResultStatus.Failed, foreign["status"]!.GetValue<int>());
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_backend_serves_pool_streams_to_a_local_service_until_stopped()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        await using var pool = new Pool(server.BackendSessionId, 3, BackendTargetKind.LocalService, session.Echo);
        var started = Status(await server.SendBackendCommandAsync("StartPoolBackendV1",
            pool.Start(3, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-1", ProtocolType = "tcp" }), TimeSpan.FromSeconds(15)));
        Assert.True(started["dataPlaneReady"]!.GetValue<bool>());
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health == BackendHealth.Healthy, TimeSpan.FromSeconds(15));

        await using (var stream = await pool.OpenAsync(timeout.Token))
        {
            await stream.WriteAsync("pool!"u8.ToArray(), timeout.Token);
            var buffer = new byte[5];
            await stream.ReadExactlyAsync(buffer, timeout.Token);
            Assert.Equal("pool!", System.Text.Encoding.ASCII.GetString(buffer));
        }

        var stopped = await StopPoolAsync(pool);
        Assert.Equal("Stopped", stopped["state"]!.GetValue<string>());
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health != BackendHealth.Healthy, TimeSpan.FromSeconds(30));
    }

    private async Task<JsonNode> StartPoolAsync(Pool pool, int protocol, object configuration, string? settings = null)
    {
        var started = Status(await session.Server.SendBackendCommandAsync("StartPoolBackendV1", pool.Start(protocol, configuration, settings), TimeSpan.FromSeconds(20)));
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health == BackendHealth.Healthy, TimeSpan.FromSeconds(20));
        return started;
    }

    private async Task<JsonNode> StopPoolAsync(Pool pool)
        => Status(await session.Server.SendBackendCommandAsync("StopPoolBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = pool.Identity }, TimeSpan.FromSeconds(15)));

    private static async Task<string> HttpAsync(Pool pool, string request, CancellationToken token)
    {
        await using var stream = await pool.OpenAsync(token);
        await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request), token);
        var reply = new MemoryStream();
        try { await stream.CopyToAsync(reply, token); } catch (IOException) { }
        return System.Text.Encoding.UTF8.GetString(reply.ToArray());
    }

    private static string Basic(string user, string password) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password));

    [Fact(Timeout = 60000)]
    public async Task Pool_webdav_service_takes_put_and_propfind_and_new_users()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        var root = Directory.CreateTempSubdirectory("jalvolor-webdav").FullName;
        await using var pool = new Pool(server.BackendSessionId, 5, BackendTargetKind.ManagedService, 0);
        var settings = System.Text.Json.JsonSerializer.Serialize(new { UserRoleFileServer = new Dictionary<string, object> { ["bob"] = new { Password = "pw", CanReadAccess = true, CanWriteAccess = true } } });
        var started = Status(await server.SendBackendCommandAsync("StartPoolBackendV1",
            pool.Start(5, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-2", ProtocolType = "webdav", IsWebDav = true, Path = root }, settings), TimeSpan.FromSeconds(15)));
        Assert.True(started["dataPlaneReady"]!.GetValue<bool>(), started.ToJsonString());
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health == BackendHealth.Healthy, TimeSpan.FromSeconds(15));

        var put = await HttpAsync(pool, $"PUT /note.txt HTTP/1.1\r\nHost: files.test\r\nAuthorization: Basic {Basic("bob", "pw")}\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello", timeout.Token);
        Assert.Matches("^HTTP/1.1 20[14]", put);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "note.txt")));
        var propfind = $"PROPFIND / HTTP/1.1\r\nHost: files.test\r\nAuthorization: Basic {{0}}\r\nDepth: 1\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        var listing = await HttpAsync(pool, string.Format(propfind, Basic("bob", "pw")), timeout.Token);
        Assert.StartsWith("HTTP/1.1 207", listing);
        Assert.Contains("note.txt", listing);

        Assert.StartsWith("HTTP/1.1 401", await HttpAsync(pool, string.Format(propfind, Basic("carol", "pw2")), timeout.Token));
        var update = System.Text.Json.JsonSerializer.Serialize(new { UserRoleFileServer = new Dictionary<string, object> { ["carol"] = new { Password = "pw2", CanReadAccess = true } } });
        await server.SendCommandAsync("UpdateSettingFileServer", Newtonsoft.Json.JsonConvert.SerializeObject((update, pool.Identity.TunnelId)));
        await Loopback.WaitAsync(() => HttpAsync(pool, string.Format(propfind, Basic("carol", "pw2")), timeout.Token).Result.StartsWith("HTTP/1.1 207"), TimeSpan.FromSeconds(20));

        await StopPoolAsync(pool);
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_mcp_gateway_answers_json_rpc()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await using var pool = new Pool(server.BackendSessionId, 24, BackendTargetKind.ManagedService, 0);
        var started = Status(await server.SendBackendCommandAsync("StartPoolBackendV1",
            pool.Start(24, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-mcp-" + Guid.NewGuid().ToString("N"), ProtocolType = "mcp", GatewayAdminToken = "admin" }), TimeSpan.FromSeconds(15)));
        Assert.True(started["dataPlaneReady"]!.GetValue<bool>(), started.ToJsonString());
        await Loopback.WaitAsync(() => pool.Broker.Status("front")?.Backends[0].Health == BackendHealth.Healthy, TimeSpan.FromSeconds(15));
        var body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}";
        var reply = await HttpAsync(pool, $"POST / HTTP/1.1\r\nHost: mcp.test\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}", timeout.Token);
        Assert.StartsWith("HTTP/1.1 200", reply);
        Assert.Contains("protocolVersion", reply);
        await StopPoolAsync(pool);
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_file_server_signs_in_a_user_and_lists_the_folder()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        var root = Directory.CreateTempSubdirectory("jalvolor-files").FullName;
        File.WriteAllText(Path.Combine(root, "listed.txt"), "x");
        await using var pool = new Pool(server.BackendSessionId, 5, BackendTargetKind.ManagedService, 0);
        var settings = System.Text.Json.JsonSerializer.Serialize(new { UserRoleFileServer = new Dictionary<string, object> { ["dana"] = new { Password = "Dana-pass-42", CanReadAccess = true } } });
        var started = await StartPoolAsync(pool, 5, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-files-" + Guid.NewGuid().ToString("N"), ProtocolType = "fileserver", Path = root, ServerDomain = "files.test" }, settings);
        var login = "{\"username\":\"dana\",\"password\":\"Dana-pass-42\"}";
        var signedIn = await HttpAsync(pool, $"POST /api/login HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: {login.Length}\r\nConnection: close\r\n\r\n{login}", timeout.Token);
        Assert.StartsWith("HTTP/1.1 200", signedIn);
        var cookies = string.Join("; ", signedIn.Split("\r\n").Where(l => l.StartsWith("Set-Cookie:", StringComparison.OrdinalIgnoreCase)).Select(l => l[11..].Split(';')[0].Trim()));
        // The file server asks a new account for a password of its own first.
        var change = "{\"currentPassword\":\"Dana-pass-42\",\"newPassword\":\"Dana-pass-43\"}";
        Assert.StartsWith("HTTP/1.1 200", await HttpAsync(pool, $"POST /api/user/change-password HTTP/1.1\r\nHost: 127.0.0.1\r\nCookie: {cookies}\r\nContent-Type: application/json\r\nContent-Length: {change.Length}\r\nConnection: close\r\n\r\n{change}", timeout.Token));
        var listing = await HttpAsync(pool, $"GET /api/list?path=/ HTTP/1.1\r\nHost: 127.0.0.1\r\nCookie: {cookies}\r\nConnection: close\r\n\r\n", timeout.Token);
        Assert.StartsWith("HTTP/1.1 200", listing);
        Assert.Contains("listed.txt", listing);
        await StopPoolAsync(pool);
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_sftp_service_lists_and_takes_uploads_from_an_ssh_client()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        var root = Directory.CreateTempSubdirectory("jalvolor-sftp").FullName;
        File.WriteAllText(Path.Combine(root, "present.txt"), "here");
        await using var pool = new Pool(server.BackendSessionId, 5, BackendTargetKind.ManagedService, 0);
        var settings = System.Text.Json.JsonSerializer.Serialize(new { UserRoleFileServer = new Dictionary<string, object> { ["erin"] = new { Password = "Erin-pw", CanReadAccess = true, CanWriteAccess = true } } });
        var started = await StartPoolAsync(pool, 5, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-sftp-" + Guid.NewGuid().ToString("N"), ProtocolType = "sftp", IsSFTP = true, Path = root }, settings);

        // The SSH client dials a loopback port whose connections are carried as pool streams.
        var forwarder = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        forwarder.Start();
        _ = Task.Run(async () =>
        {
            while (!timeout.IsCancellationRequested)
            {
                var accepted = await forwarder.AcceptTcpClientAsync(timeout.Token);
                _ = Task.Run(async () =>
                {
                    using (accepted)
                    await using (var stream = await pool.OpenAsync(timeout.Token))
                    {
                        var local = accepted.GetStream();
                        await Task.WhenAny(local.CopyToAsync(stream, timeout.Token), stream.CopyToAsync(local, timeout.Token));
                    }
                });
            }
        });
        try
        {
            using var sftp = new Renci.SshNet.SftpClient("127.0.0.1", ((System.Net.IPEndPoint)forwarder.LocalEndpoint).Port, "erin", "Erin-pw");
            sftp.Connect();
            using (var upload = new MemoryStream("uploaded"u8.ToArray())) sftp.UploadFile(upload, "/new.txt");
            var names = sftp.ListDirectory("/").Select(f => f.Name).ToList();
            Assert.Contains("present.txt", names);
            Assert.Contains("new.txt", names);
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(root, "new.txt")));
            sftp.Disconnect();
        }
        finally
        {
            forwarder.Stop();
            await StopPoolAsync(pool);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_datagram_stream_reaches_a_local_udp_service()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (!timeout.IsCancellationRequested)
            {
                var datagram = await udp.ReceiveAsync(timeout.Token);
                await udp.SendAsync(datagram.Buffer.Reverse().ToArray(), datagram.RemoteEndPoint, timeout.Token);
            }
        });
        await using var pool = new Pool(server.BackendSessionId, 2, BackendTargetKind.LocalService, ((System.Net.IPEndPoint)udp.Client.LocalEndPoint!).Port);
        var started = await StartPoolAsync(pool, 2, new { UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-udp", ProtocolType = "udp" });
        await using var stream = await pool.OpenAsync(timeout.Token, "udp");
        await PoolWire.WritePacketAsync(stream, "abc"u8.ToArray(), timeout.Token);
        Assert.Equal("cba", System.Text.Encoding.ASCII.GetString(await PoolWire.ReadPacketAsync(stream, 65535, timeout.Token)));
        await StopPoolAsync(pool);
    }

    [Fact(Timeout = 60000)]
    public async Task Pool_vless_reality_serves_a_known_short_id_and_turns_others_away()
    {
        var server = session.Server;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var realityKey = new Org.BouncyCastle.Crypto.Parameters.X25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var user = Guid.NewGuid();
        await using var pool = new Pool(server.BackendSessionId, 19, BackendTargetKind.ProxyEgress, 0);
        // localhost:443 is the destination unknown clients are carried to; nothing listens there.
        await StartPoolAsync(pool, 19, new
        {
            UserDomainGuidId = pool.Identity.TunnelId, UserRelayId = "relay-reality", ProtocolType = "vless", BasicAuthenticationPassword = user.ToString(),
            VlessInfo = new { PrivateKey = Convert.ToBase64String(realityKey.GetEncoded()).TrimEnd('=').Replace('+', '-').Replace('/', '_'), ServerName = "localhost", ShortId = "abcd1234" },
        });
        var serverPublic = realityKey.GeneratePublicKey().GetEncoded();

        await using (var stream = await pool.OpenAsync(timeout.Token))
        {
            var (send, receive) = await RealityClientAsync(stream, serverPublic, [0xab, 0xcd, 0x12, 0x34], timeout.Token);
            var echo = session.Echo;
            await send([0, .. user.ToByteArray(bigEndian: true), 0, 1, (byte)(echo >> 8), (byte)echo, 1, 127, 0, 0, 1, .. "reality"u8.ToArray()]);
            var reply = new List<byte>();
            while (reply.Count < 9) reply.AddRange(await receive());
            Assert.Equal("reality", System.Text.Encoding.ASCII.GetString(reply.ToArray(), 2, 7));
        }
        await using (var stream = await pool.OpenAsync(timeout.Token))
            await Assert.ThrowsAsync<EndOfStreamException>(() => RealityClientAsync(stream, serverPublic, [0x99], timeout.Token));
        await StopPoolAsync(pool);
    }

    /// <summary>
    /// Plays a REALITY client: the short id sealed in the ClientHello session id, then TLS 1.3 (X25519,
    /// AES-128-GCM) with the certificate HMAC and the server Finished checked; returns the record send/receive.
    /// </summary>
    private static async Task<(Func<byte[], Task> Send, Func<Task<byte[]>> Receive)> RealityClientAsync(Stream stream, byte[] serverPublic, byte[] shortId, CancellationToken token)
    {
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        static byte[] Label(byte[] secret, string label, byte[] context, int length)
            => System.Security.Cryptography.HKDF.Expand(System.Security.Cryptography.HashAlgorithmName.SHA256, secret, length,
                [0, (byte)length, (byte)(6 + label.Length), .. System.Text.Encoding.ASCII.GetBytes("tls13 " + label), (byte)context.Length, .. context]);
        static byte[] Nonce(byte[] secret, ulong sequence)
        {
            var nonce = Label(secret, "iv", [], 12);
            for (int i = 0; i < 8; i++) nonce[11 - i] ^= (byte)(sequence >> (8 * i));
            return nonce;
        }
        async Task<byte[]> ReadRecord()
        {
            var header = new byte[5];
            await stream.ReadExactlyAsync(header, token);
            var body = new byte[header[3] << 8 | header[4]];
            await stream.ReadExactlyAsync(body, token);
            return header[0] == 0x14 ? await ReadRecord() : [.. header, .. body];
        }
        static byte[] Open(byte[] secret, ulong sequence, byte[] record)
        {
            var plain = new byte[record.Length - 5 - 16];
            using var gcm = new System.Security.Cryptography.AesGcm(Label(secret, "key", [], 16), 16);
            gcm.Decrypt(Nonce(secret, sequence), record.AsSpan(5, plain.Length), record.AsSpan(5 + plain.Length), plain, record.AsSpan(0, 5));
            return plain;
        }
        static byte[] Seal(byte[] secret, ulong sequence, byte type, byte[] content)
        {
            var record = new byte[5 + content.Length + 17];
            record[0] = 0x17; record[1] = 3; record[2] = 3; record[3] = (byte)((content.Length + 17) >> 8); record[4] = (byte)(content.Length + 17);
            using var gcm = new System.Security.Cryptography.AesGcm(Label(secret, "key", [], 16), 16);
            gcm.Encrypt(Nonce(secret, sequence), [.. content, type], record.AsSpan(5, content.Length + 1), record.AsSpan(6 + content.Length), record.AsSpan(0, 5));
            return record;
        }

        var key = new Org.BouncyCastle.Crypto.Parameters.X25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var random = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        byte[] extensions = [0, 0, 0, 14, 0, 12, 0, 0, 9, .. "localhost"u8.ToArray(), 0, 0x2b, 0, 3, 2, 3, 4, 0, 0x0a, 0, 4, 0, 2, 0, 0x1d, 0, 0x0d, 0, 4, 0, 2, 8, 7, 0, 0x33, 0, 0x26, 0, 0x24, 0, 0x1d, 0, 0x20, .. key.GeneratePublicKey().GetEncoded()];
        byte[] body = [3, 3, .. random, 32, .. new byte[32], 0, 2, 0x13, 0x01, 1, 0, 0, (byte)extensions.Length, .. extensions];
        byte[] hello = [1, 0, 0, (byte)body.Length, .. body];
        var shared = new byte[32];
        key.GenerateSecret(new Org.BouncyCastle.Crypto.Parameters.X25519PublicKeyParameters(serverPublic), shared, 0);
        var authKey = System.Security.Cryptography.HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA256, shared, 32, random[..20], "REALITY"u8.ToArray());
        var plain = new byte[16];
        plain[0] = 1; plain[1] = 8;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(4), (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        shortId.CopyTo(plain, 8);
        using (var gcm = new System.Security.Cryptography.AesGcm(authKey, 16)) gcm.Encrypt(random[20..], plain, hello.AsSpan(39, 16), hello.AsSpan(55, 16), hello.ToArray());
        await stream.WriteAsync((byte[])[0x16, 3, 1, 0, (byte)hello.Length, .. hello], token);

        var serverHello = (await ReadRecord())[5..];
        sha.AppendData(hello); sha.AppendData(serverHello);
        var ecdhe = new byte[32];
        key.GenerateSecret(new Org.BouncyCastle.Crypto.Parameters.X25519PublicKeyParameters(serverHello[^32..]), ecdhe, 0);
        var zeros = new byte[32];
        var empty = System.Security.Cryptography.SHA256.HashData([]);
        var handshake = System.Security.Cryptography.HKDF.Extract(System.Security.Cryptography.HashAlgorithmName.SHA256, ecdhe,
            Label(System.Security.Cryptography.HKDF.Extract(System.Security.Cryptography.HashAlgorithmName.SHA256, zeros, zeros), "derived", empty, 32));
        var clientSecret = Label(handshake, "c hs traffic", sha.GetCurrentHash(), 32);
        var serverSecret = Label(handshake, "s hs traffic", sha.GetCurrentHash(), 32);
        var flight = Open(serverSecret, 0, await ReadRecord())[..^1];

        // EncryptedExtensions (6 bytes), then the Certificate: its signature is HMAC-SHA512(auth key, its Ed25519 key).
        var certificate = flight[17..(17 + (flight[15] << 8 | flight[16]))];
        Assert.Equal(System.Security.Cryptography.HMACSHA512.HashData(authKey, certificate[^106..^74]), certificate[^64..]);
        sha.AppendData(flight[..^36]);
        Assert.Equal(System.Security.Cryptography.HMACSHA256.HashData(Label(serverSecret, "finished", [], 32), sha.GetCurrentHash()), flight[^32..]);
        sha.AppendData(flight[^36..]);
        var transcript = sha.GetCurrentHash();
        await stream.WriteAsync(Seal(clientSecret, 0, 0x16, [20, 0, 0, 32, .. System.Security.Cryptography.HMACSHA256.HashData(Label(clientSecret, "finished", [], 32), transcript)]), token);

        var master = System.Security.Cryptography.HKDF.Extract(System.Security.Cryptography.HashAlgorithmName.SHA256, zeros, Label(handshake, "derived", empty, 32));
        var (up, down) = (Label(master, "c ap traffic", transcript, 32), Label(master, "s ap traffic", transcript, 32));
        ulong sent = 0, received = 0;
        return (data => stream.WriteAsync(Seal(up, sent++, 0x17, data), token).AsTask(), async () => Open(down, received++, await ReadRecord())[..^1]);
    }
}

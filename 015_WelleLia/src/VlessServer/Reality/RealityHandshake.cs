using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Reality;

/// <summary>
/// The server side of a REALITY handshake. The client seals its short id in the TLS ClientHello
/// session id with a key from X25519(server private key, client key share), HKDF-SHA256 over the
/// first 20 bytes of the client random ("REALITY"), and AES-GCM or ChaCha20-Poly1305 with the last 12
/// random bytes as nonce and the ClientHello (session id zeroed) as associated data. A client that
/// names the server name and whose short id is known gets a TLS 1.3 handshake (TLS_AES_128_GCM_SHA256, X25519) with a certificate
/// whose signature is HMAC-SHA512(auth key, certificate key); anything else is carried to the
/// destination, so the port answers as that site does.
/// </summary>
internal static class RealityHandshake
{
    private static readonly Ed25519PrivateKeyParameters CertificateKey = new(new SecureRandom());
    private static readonly byte[] CertificatePublicKey = CertificateKey.GeneratePublicKey().GetEncoded();
    private static readonly byte[] Certificate = CreateCertificate();

    /// <summary>Returns the decrypted stream of an authenticated client, or null once an unknown client was carried to the destination.</summary>
    public static async Task<Stream?> AcceptAsync(Stream stream, RealityOptions reality, Logger logger, CancellationToken token)
    {
        var record = new byte[5];
        await stream.ReadExactlyAsync(record, token).ConfigureAwait(false);
        if (record[0] == 0x16)
        {
            Array.Resize(ref record, 5 + BinaryPrimitives.ReadUInt16BigEndian(record.AsSpan(3)));
            await stream.ReadExactlyAsync(record.AsMemory(5), token).ConfigureAwait(false);
        }

        var hello = record[0] == 0x16 ? ClientHello.Parse(record.AsSpan(5)) : null;
        var authKey = hello is null ? null : Authenticate(hello, reality);
        if (hello is null || authKey is null)
        {
            logger.Debug("REALITY: unknown client, carried to the destination");
            await CarryToDestinationAsync(stream, record, reality.Destination, token).ConfigureAwait(false);
            return null;
        }
        if (!hello.CipherSuites.Contains((ushort)0x1301)) throw new InvalidDataException("REALITY client offers no TLS_AES_128_GCM_SHA256.");
        return await ServeTlsAsync(stream, hello, authKey, token).ConfigureAwait(false);
    }

    /// <summary>Opens the sealed session id; returns the auth key when the short id is one of the server's.</summary>
    private static byte[]? Authenticate(ClientHello hello, RealityOptions reality)
    {
        // The client names the server's site (SNI) as REALITY clients do.
        if (hello.SessionId.Length != 32 || hello.KeyShare is null || !string.Equals(hello.ServerName, reality.ServerName, StringComparison.OrdinalIgnoreCase)) return null;
        var priv = new X25519PrivateKeyParameters(Convert.FromBase64String(reality.PrivateKey.Replace('-', '+').Replace('_', '/').PadRight((reality.PrivateKey.Length + 3) / 4 * 4, '=')));
        var shared = new byte[32];
        priv.GenerateSecret(new X25519PublicKeyParameters(hello.KeyShare), shared, 0);
        var authKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, hello.Random[..20], "REALITY"u8.ToArray());

        var aad = hello.Message.ToArray();
        Array.Clear(aad, 39, 32);
        var plain = new byte[16];
        try
        {
            // The first TLS 1.3 suite the client lists picks the AEAD, as the client chose it.
            if (hello.CipherSuites.FirstOrDefault(s => s is 0x1301 or 0x1302 or 0x1303) == 0x1303)
                using (var chacha = new ChaCha20Poly1305(authKey)) chacha.Decrypt(hello.Random[20..], hello.SessionId[..16], hello.SessionId[16..], plain, aad);
            else
                using (var gcm = new AesGcm(authKey, 16)) gcm.Decrypt(hello.Random[20..], hello.SessionId[..16], hello.SessionId[16..], plain, aad);
        }
        catch (CryptographicException) { return null; }

        foreach (var shortId in reality.ShortIds)
        {
            var known = new byte[8];
            Convert.FromHexString(shortId ?? string.Empty).AsSpan().CopyTo(known);
            if (known.AsSpan().SequenceEqual(plain.AsSpan(8))) return authKey;
        }
        return null;
    }

    private static async Task<Stream> ServeTlsAsync(Stream stream, ClientHello hello, byte[] authKey, CancellationToken token)
    {
        var ephemeral = new X25519PrivateKeyParameters(new SecureRandom());
        var ecdhe = new byte[32];
        ephemeral.GenerateSecret(new X25519PublicKeyParameters(hello.KeyShare), ecdhe, 0);

        var serverHello = new List<byte> { 0x03, 0x03 };
        serverHello.AddRange(RandomNumberGenerator.GetBytes(32));
        serverHello.Add(32);
        serverHello.AddRange(hello.SessionId);
        serverHello.AddRange(new byte[] { 0x13, 0x01, 0x00, 0x00, 0x2e, 0x00, 0x2b, 0x00, 0x02, 0x03, 0x04, 0x00, 0x33, 0x00, 0x24, 0x00, 0x1d, 0x00, 0x20 });
        serverHello.AddRange(ephemeral.GeneratePublicKey().GetEncoded());
        var transcript = new List<byte>(hello.Message.ToArray());
        var serverHelloMessage = Handshake(2, serverHello.ToArray());
        transcript.AddRange(serverHelloMessage);

        var zeros = new byte[32];
        var early = HKDF.Extract(HashAlgorithmName.SHA256, zeros, zeros);
        var handshakeSecret = HKDF.Extract(HashAlgorithmName.SHA256, ecdhe, ExpandLabel(early, "derived", SHA256.HashData([]), 32));
        var clientHandshake = ExpandLabel(handshakeSecret, "c hs traffic", SHA256.HashData(transcript.ToArray()), 32);
        var serverHandshake = ExpandLabel(handshakeSecret, "s hs traffic", SHA256.HashData(transcript.ToArray()), 32);
        var master = HKDF.Extract(HashAlgorithmName.SHA256, zeros, ExpandLabel(handshakeSecret, "derived", SHA256.HashData([]), 32));

        // The certificate's signature is the HMAC the client checks instead of a chain.
        var certificate = Certificate.ToArray();
        HMACSHA512.HashData(authKey, CertificatePublicKey).CopyTo(certificate, certificate.Length - 64);
        var certificateBody = new List<byte> { 0x00 };
        certificateBody.AddRange(Length3(certificate.Length + 5));
        certificateBody.AddRange(Length3(certificate.Length));
        certificateBody.AddRange(certificate);
        certificateBody.AddRange(new byte[] { 0x00, 0x00 });
        var flight = new List<byte>(Handshake(8, [0x00, 0x00]));
        flight.AddRange(Handshake(11, certificateBody.ToArray()));
        transcript.AddRange(flight);

        var signed = new List<byte>(Enumerable.Repeat((byte)0x20, 64));
        signed.AddRange("TLS 1.3, server CertificateVerify\0"u8.ToArray());
        signed.AddRange(SHA256.HashData(transcript.ToArray()));
        var signer = new Ed25519Signer();
        signer.Init(true, CertificateKey);
        signer.BlockUpdate(signed.ToArray(), 0, signed.Count);
        var verify = Handshake(15, [0x08, 0x07, 0x00, 0x40, .. signer.GenerateSignature()]);
        transcript.AddRange(verify);
        flight.AddRange(verify);
        var finished = Handshake(20, HMACSHA256.HashData(ExpandLabel(serverHandshake, "finished", [], 32), SHA256.HashData(transcript.ToArray())));
        transcript.AddRange(finished);
        flight.AddRange(finished);

        await stream.WriteAsync(Record(0x16, serverHelloMessage), token).ConfigureAwait(false);
        await stream.WriteAsync(new byte[] { 0x14, 0x03, 0x03, 0x00, 0x01, 0x01 }, token).ConfigureAwait(false);
        var handshake = new RealityTlsStream(stream, clientHandshake, serverHandshake);
        await handshake.WriteRecordAsync(0x16, flight.ToArray(), token).ConfigureAwait(false);

        var applicationHash = SHA256.HashData(transcript.ToArray());
        var expected = Handshake(20, HMACSHA256.HashData(ExpandLabel(clientHandshake, "finished", [], 32), applicationHash));
        var (type, clientFinished) = await handshake.ReadRecordAsync(token).ConfigureAwait(false);
        if (type != 0x16 || !CryptographicOperations.FixedTimeEquals(clientFinished, expected)) throw new InvalidDataException("REALITY client Finished does not verify.");
        return new RealityTlsStream(stream, ExpandLabel(master, "c ap traffic", applicationHash, 32), ExpandLabel(master, "s ap traffic", applicationHash, 32));
    }

    private static async Task CarryToDestinationAsync(Stream stream, byte[] first, string destination, CancellationToken token)
    {
        int colon = destination.LastIndexOf(':');
        using var target = new TcpClient();
        await target.ConnectAsync(destination[..colon].Trim('[', ']'), int.Parse(destination[(colon + 1)..]), token).ConfigureAwait(false);
        var remote = target.GetStream();
        await remote.WriteAsync(first, token).ConfigureAwait(false);
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(token);
        await Task.WhenAny(stream.CopyToAsync(remote, relay.Token), remote.CopyToAsync(stream, relay.Token)).ConfigureAwait(false);
        relay.Cancel();
    }

    internal static byte[] ExpandLabel(byte[] secret, string label, byte[] context, int length)
    {
        var info = new List<byte> { (byte)(length >> 8), (byte)length, (byte)(6 + label.Length) };
        info.AddRange(Encoding.ASCII.GetBytes("tls13 " + label));
        info.Add((byte)context.Length);
        info.AddRange(context);
        return HKDF.Expand(HashAlgorithmName.SHA256, secret, length, info.ToArray());
    }

    private static byte[] Length3(int length) => [(byte)(length >> 16), (byte)(length >> 8), (byte)length];

    private static byte[] Handshake(byte type, byte[] body) => [type, .. Length3(body.Length), .. body];

    private static byte[] Record(byte type, byte[] body) => [type, 0x03, 0x03, (byte)(body.Length >> 8), (byte)body.Length, .. body];

    /// <summary>An X.509 v3 certificate for the Ed25519 key (serial 0, empty names); its last 64 bytes are the signature.</summary>
    private static byte[] CreateCertificate()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) writer.WriteInteger(2);
                writer.WriteInteger(0);
                using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.101.112");
                using (writer.PushSequence()) { }
                using (writer.PushSequence())
                {
                    writer.WriteUtcTime(DateTimeOffset.UtcNow.AddDays(-1));
                    writer.WriteUtcTime(DateTimeOffset.UtcNow.AddYears(1));
                }
                using (writer.PushSequence()) { }
                using (writer.PushSequence())
                {
                    using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.101.112");
                    writer.WriteBitString(CertificatePublicKey);
                }
            }
            using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.101.112");
            writer.WriteBitString(new byte[64]);
        }
        return writer.Encode();
    }

    /// <summary>The ClientHello fields the handshake uses; Message is the whole handshake message.</summary>
    private sealed class ClientHello
    {
        public byte[] Message = [];
        public byte[] Random = [];
        public byte[] SessionId = [];
        public List<ushort> CipherSuites = new();
        public byte[]? KeyShare;
        public string? ServerName;

        public static ClientHello? Parse(ReadOnlySpan<byte> payload)
        {
            try
            {
                if (payload[0] != 0x01) return null;
                int end = 4 + (payload[1] << 16 | payload[2] << 8 | payload[3]);
                var hello = new ClientHello { Message = payload[..end].ToArray(), Random = payload.Slice(6, 32).ToArray() };
                int pos = 38;
                hello.SessionId = payload.Slice(pos + 1, payload[pos]).ToArray();
                pos += 1 + payload[pos];
                int suites = BinaryPrimitives.ReadUInt16BigEndian(payload[pos..]);
                for (int i = 0; i < suites; i += 2) hello.CipherSuites.Add(BinaryPrimitives.ReadUInt16BigEndian(payload[(pos + 2 + i)..]));
                pos += 2 + suites;
                pos += 1 + payload[pos];
                int extensionsEnd = pos + 2 + BinaryPrimitives.ReadUInt16BigEndian(payload[pos..]);
                pos += 2;
                while (pos + 4 <= extensionsEnd)
                {
                    int type = BinaryPrimitives.ReadUInt16BigEndian(payload[pos..]), length = BinaryPrimitives.ReadUInt16BigEndian(payload[(pos + 2)..]);
                    if (type == 0x00 && length > 5)
                        hello.ServerName = Encoding.ASCII.GetString(payload.Slice(pos + 9, BinaryPrimitives.ReadUInt16BigEndian(payload[(pos + 7)..])));
                    if (type == 0x33)
                    {
                        // key_share: the client's X25519 share, the group the server answers with.
                        for (int at = pos + 6; at + 4 <= pos + 4 + length;)
                        {
                            int group = BinaryPrimitives.ReadUInt16BigEndian(payload[at..]), size = BinaryPrimitives.ReadUInt16BigEndian(payload[(at + 2)..]);
                            if (group == 0x1d && size == 32) hello.KeyShare = payload.Slice(at + 4, 32).ToArray();
                            at += 4 + size;
                        }
                    }
                    pos += 4 + length;
                }
                return hello;
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException) { return null; }
        }
    }
}

/// <summary>TLS 1.3 records (AES-128-GCM) over a stream, each direction with its own traffic secret.</summary>
internal sealed class RealityTlsStream : Stream
{
    private readonly Stream inner;
    private readonly AesGcm readKey, writeKey;
    private readonly byte[] readIv, writeIv;
    private ulong readSequence, writeSequence;
    private byte[] pending = [];
    private int pendingOffset;

    public RealityTlsStream(Stream inner, byte[] readSecret, byte[] writeSecret)
    {
        this.inner = inner;
        readKey = new AesGcm(RealityHandshake.ExpandLabel(readSecret, "key", [], 16), 16);
        readIv = RealityHandshake.ExpandLabel(readSecret, "iv", [], 12);
        writeKey = new AesGcm(RealityHandshake.ExpandLabel(writeSecret, "key", [], 16), 16);
        writeIv = RealityHandshake.ExpandLabel(writeSecret, "iv", [], 12);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    private static byte[] Nonce(byte[] iv, ulong sequence)
    {
        var nonce = iv.ToArray();
        for (int i = 0; i < 8; i++) nonce[11 - i] ^= (byte)(sequence >> (8 * i));
        return nonce;
    }

    /// <summary>Reads the next protected record; returns its inner content type and content (type 0 at the end of the stream).</summary>
    public async Task<(byte Type, byte[] Content)> ReadRecordAsync(CancellationToken token)
    {
        var header = new byte[5];
        while (true)
        {
            if (await inner.ReadAtLeastAsync(header, 5, false, token).ConfigureAwait(false) < 5) return (0, []);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3))];
            await inner.ReadExactlyAsync(body, token).ConfigureAwait(false);
            if (header[0] == 0x14) continue; // change_cipher_spec of the compatibility mode
            if (header[0] != 0x17 || body.Length < 17) throw new InvalidDataException("Unexpected TLS record.");
            var plain = new byte[body.Length - 16];
            readKey.Decrypt(Nonce(readIv, readSequence++), body.AsSpan(0, plain.Length), body.AsSpan(plain.Length), plain, header);
            int end = plain.Length - 1;
            while (end >= 0 && plain[end] == 0) end--;
            if (end < 0) throw new InvalidDataException("TLS record without content type.");
            return (plain[end], plain[..end]);
        }
    }

    public async Task WriteRecordAsync(byte type, ReadOnlyMemory<byte> content, CancellationToken token)
    {
        var record = new byte[5 + content.Length + 1 + 16];
        record[0] = 0x17; record[1] = 0x03; record[2] = 0x03;
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(3), (ushort)(content.Length + 17));
        var plain = new byte[content.Length + 1];
        content.CopyTo(plain);
        plain[^1] = type;
        writeKey.Encrypt(Nonce(writeIv, writeSequence++), plain, record.AsSpan(5, plain.Length), record.AsSpan(5 + plain.Length), record.AsSpan(0, 5));
        await inner.WriteAsync(record, token).ConfigureAwait(false);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (pendingOffset >= pending.Length)
        {
            var (type, content) = await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
            if (type is 0 or 0x15) return 0; // end of stream or an alert (close_notify)
            if (type == 0x17) { pending = content; pendingOffset = 0; }
        }
        int count = Math.Min(buffer.Length, pending.Length - pendingOffset);
        pending.AsMemory(pendingOffset, count).CopyTo(buffer);
        pendingOffset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        for (int offset = 0; offset < buffer.Length; offset += 16384)
            await WriteRecordAsync(0x17, buffer.Slice(offset, Math.Min(16384, buffer.Length - offset)), cancellationToken).ConfigureAwait(false);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { readKey.Dispose(); writeKey.Dispose(); inner.Dispose(); }
        base.Dispose(disposing);
    }
}

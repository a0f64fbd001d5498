using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Net;
using System.Text;

namespace aldalix.libs;

/// <summary>
/// An encrypted datagram session. Each datagram is a type byte (top nibble
/// <see cref="DataType"/>, low nibble the key epoch), an 8-byte sequence
/// number, the ciphertext and a 16-byte tag. The header is authenticated as
/// associated data. Keys ratchet forward via HKDF once a key has been used
/// for <see cref="RekeyInterval"/> or <see cref="RekeyMessages"/> datagrams;
/// the receiver follows forward once a datagram authenticates under a later
/// key, and keeps the previous key for datagrams still in flight.
/// Keys are zeroed when they stop being used.
/// </summary>
public sealed class SecureSession : ICrypto
{
    /// <summary>1-byte datagram type and an 8-byte sequence number.</summary>
    public const int HeaderSize = 1 + sizeof(ulong);
    public const int TagSize = 16;
    public const int Overhead = HeaderSize + TagSize;

    /// <summary>The top nibble of the datagram's first byte.</summary>
    public const byte DataType = 0b_0001_0000;

    /// <summary>
    /// How long one key is kept before the chain ratchets to the next one.
    /// </summary>
    public static TimeSpan RekeyInterval { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Messages under one key before ratcheting to the next.
    /// </summary>
    public static ulong RekeyMessages { get; set; } = 1 << 28;

    private readonly SecureCipher cipher;
    private const int KeySize = 32;
    private const int NonceSize = 12;

    /// <summary>
    /// Wraps whichever AEAD cipher the session uses.
    /// </summary>
    private sealed class Aead : IDisposable
    {
        private readonly AesGcm? aes;
        private readonly ChaCha20Poly1305? chacha;

        public Aead(SecureCipher cipher, byte[] key)
        {
            // Every cipher value other than ChaCha20Poly1305 selects AES-GCM.
            if (cipher == SecureCipher.ChaCha20Poly1305) chacha = new ChaCha20Poly1305(key);
            else aes = new AesGcm(key, TagSize);
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> aad)
        {
            if (chacha is not null) chacha.Encrypt(nonce, plaintext, ciphertext, tag, aad);
            else aes!.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> aad)
        {
            if (chacha is not null) chacha.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            else aes!.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        }

        public void Dispose() { aes?.Dispose(); chacha?.Dispose(); }
    }


    /// <summary>One direction's current key, epoch and counter.</summary>
    private sealed class SendState
    {
        public Aead Aead = null!;
        public byte[] Key = null!;
        public byte Epoch;
        public ulong Counter;
        public long StartedAt;
    }

    /// <summary>
    /// One epoch's key and anti-replay window on the receiving side.
    /// </summary>
    private sealed class RecvState
    {
        public Aead Aead = null!;
        public byte[] Key = null!;
        public byte Epoch;
        public readonly ReplayWindow Window = new();
    }

    private readonly object sendGate = new();
    private readonly object recvGate = new();
    private SendState send;
    private RecvState current, previous;
    private bool disposed;

    /// <summary>
    /// The MAC a late Confirm must carry. Null on sessions created
    /// unauthenticated.
    /// </summary>
    private readonly byte[] confirmMac;

    /// <summary>
    /// The AckHello packet sent back in answer to a late Confirm. Null on
    /// sessions created unauthenticated.
    /// </summary>
    private readonly byte[] ackPacket;

    internal SecureSession(SecureCipher cipher, byte[] sendKey, byte[] recvKey, string remoteId, byte[] confirmMac, byte[] ackPacket)
    {
        this.cipher = cipher;
        this.RemoteId = remoteId;
        this.confirmMac = confirmMac;
        this.ackPacket = ackPacket;
        send = new SendState { Key = sendKey, Aead = new Aead(cipher, sendKey), StartedAt = System.Diagnostics.Stopwatch.GetTimestamp() };
        current = new RecvState { Key = recvKey, Aead = new Aead(cipher, recvKey) };
    }

    /// <summary>The cipher this session was negotiated with.</summary>
    public SecureCipher Cipher => cipher;

    /// <summary>The remote peer's identity, when this session was
    /// authenticated. Null for unauthenticated sessions.</summary>
    public string? RemoteId { get; }

    /// <summary>The remote peer's address, set by the node that accepted or
    /// initiated this session.</summary>
    public IPEndPoint? RemoteEndPoint { get; internal set; }

    /// <summary>Generates a pair of sessions with random keys, each one's
    /// send key being the other's receive key, with no authentication
    /// attached.</summary>
    public static (SecureSession A, SecureSession B) CreateUnauthenticatedPair(SecureCipher cipher = SecureCipher.Aes256Gcm)
    {
        var keyAB = RandomNumberGenerator.GetBytes(KeySize);
        var keyBA = RandomNumberGenerator.GetBytes(KeySize);
        // The keys are cloned because each session zeroes its own keys in place. Sharing one array
        // would wipe the peer's key too.
        return (new SecureSession(cipher, keyAB, (byte[])keyBA.Clone(), null, null, null),
                new SecureSession(cipher, keyBA, (byte[])keyAB.Clone(), null, null, null));
    }

    /// <summary>Allocating convenience wrapper around <see cref="TryEncode(ReadOnlySpan{byte},Span{byte},out int)"/>.</summary>
    public byte[] Encode(byte[] buffer) => Encode(buffer, 0, buffer.Length);

    public byte[] Encode(byte[] buffer, int offset, int length)
    {
        var output = new byte[Overhead + length];
        // The written length must equal Overhead plus the plaintext length, otherwise the packet
        // is incomplete.
        if (!TryEncode(buffer.AsSpan(offset, length), output, out int written) || written != output.Length)
            throw new InvalidOperationException("Encryption failed.");
        return output;
    }

    /// <summary>Allocating convenience wrapper around <see cref="TryDecode(ReadOnlySpan{byte},Span{byte},out int)"/>.</summary>
    public Memory<byte> Decode(byte[] buffer) => Decode(buffer, 0, buffer.Length);

    public Memory<byte> Decode(byte[] buffer, int offset, int length)
    {
        // Packets shorter than Overhead get an empty buffer, and TryDecode then rejects them.
        var output = new byte[Math.Max(0, length - Overhead)];
        if (!TryDecode(buffer.AsSpan(offset, length), output, out int written))
            throw new InvalidOperationException("Decryption failed.");
        return output.AsMemory(0, written);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> into <paramref name="destination"/>,
    /// which must be at least <see cref="Overhead"/> bytes longer than it.
    /// </summary>
    public bool TryEncode(ReadOnlySpan<byte> plaintext, Span<byte> destination, out int bytesWritten)
    {
        bytesWritten = 0;
        int needed = Overhead + plaintext.Length;
        if (destination.Length < needed) return false;

        Span<byte> nonce = stackalloc byte[NonceSize];

        lock (sendGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            // This check runs before encrypting, so one key protects at most RekeyMessages
            // datagrams (counters 0 to 2^28 - 1).
            if (send.Counter >= RekeyMessages ||
                System.Diagnostics.Stopwatch.GetElapsedTime(send.StartedAt) >= RekeyInterval)
            {
                var ratcheted = Ratchet(send.Key);
                send.Aead.Dispose();
                CryptographicOperations.ZeroMemory(send.Key);
                send = new SendState { Key = ratcheted, Aead = new Aead(cipher, ratcheted),
                    Epoch = (byte)((send.Epoch + 1) & 0xF), StartedAt = System.Diagnostics.Stopwatch.GetTimestamp() };
            }

            destination[0] = (byte)(DataType | send.Epoch);
            BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(1, sizeof(ulong)), send.Counter);

            nonce.Clear();
            // The nonce is four zero bytes followed by the little-endian counter. It is unique
            // only per key: the counter restarts at zero after every ratchet, and it only
            // increases under sendGate.
            BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], send.Counter);
            send.Counter++;

            // The header, including the epoch and counter, is authenticated, so changing either
            // one makes the tag fail.
            var aad = destination.Slice(0, HeaderSize);
            var cipherOut = destination.Slice(HeaderSize, plaintext.Length);
            var tag = destination.Slice(HeaderSize + plaintext.Length, TagSize);
            send.Aead.Encrypt(nonce, plaintext, cipherOut, tag, aad);
        }

        bytesWritten = needed;
        return true;
    }

    /// <summary>
    /// Decrypts a full packet into <paramref name="destination"/>.
    /// Authenticates before accepting anything.
    /// </summary>
    public bool TryDecode(ReadOnlySpan<byte> encrypted, Span<byte> destination, out int bytesWritten)
    {
        bytesWritten = 0;
        // Anything shorter than header plus tag, or with a different type nibble, is refused
        // before any parsing.
        if (encrypted.Length < Overhead || (encrypted[0] & 0b11110000) != DataType) return false;

        int plaintextLen = encrypted.Length - Overhead;
        if (destination.Length < plaintextLen) return false;

        byte epoch = (byte)(encrypted[0] & 0xF);
        ulong counter = BinaryPrimitives.ReadUInt64LittleEndian(encrypted.Slice(1, sizeof(ulong)));

        Span<byte> nonce = stackalloc byte[NonceSize];
        nonce.Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);

        var aad = encrypted.Slice(0, HeaderSize);
        var cipherIn = encrypted.Slice(HeaderSize, plaintextLen);
        var tag = encrypted.Slice(HeaderSize + plaintextLen, TagSize);

        lock (recvGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            // Only the current epoch, a later one, or the previous one
            // can decrypt; anything else is rejected before any crypto runs.
            RecvState? target;
            bool ratchet = false;
            int ahead = (epoch - current.Epoch) & 0xF;
            if (epoch == current.Epoch) target = current;
            else if (previous is not null && epoch == previous.Epoch) target = previous;
            else if (ahead < 15) { target = null; ratchet = true; }
            else return false;  // stale, or not a value this chain ever produces

            if (ratchet)
            {
                // Step forward only once the datagram authenticates under
                // that epoch's key, so a forged datagram cannot move the chain.
                var ratcheted = Ratchet(current.Key);
                for (int i = 1; i < ahead; i++)
                {
                    var next = Ratchet(ratcheted);
                    CryptographicOperations.ZeroMemory(ratcheted);
                    ratcheted = next;
                }
                using var probe = new Aead(cipher, ratcheted);
                // Failing here leaves current, previous and both windows unchanged.
                try { probe.Decrypt(nonce, cipherIn, tag, destination[..plaintextLen], aad); }
                catch (CryptographicException) { CryptographicOperations.ZeroMemory(ratcheted); return false; }

                // Keep the old key for datagrams still in flight under it.
                previous?.Aead.Dispose();
                // The key being dropped is at least two epochs old, and once it is zeroed its datagrams can
                // no longer be decrypted.
                if (previous is not null) CryptographicOperations.ZeroMemory(previous.Key);
                previous = current;
                current = new RecvState { Key = ratcheted, Aead = new Aead(cipher, ratcheted), Epoch = epoch };
                // The new epoch starts with an empty window, so its first counter initialises it.
                current.Window.Accept(counter);
                bytesWritten = plaintextLen;
                return true;
            }

            // Reject replays and counters older than the window, and record
            // the counter only after the datagram authenticates.
            if (!target.Window.CanAccept(counter)) return false;

            try { target.Aead.Decrypt(nonce, cipherIn, tag, destination[..plaintextLen], aad); }
            catch (CryptographicException) { return false; }

            target.Window.Accept(counter);
        }

        bytesWritten = plaintextLen;
        return true;
    }

    /// <summary>Next key in the chain: HKDF over the current one under a fixed label, so both sides derive it independently.</summary>
    private static byte[] Ratchet(byte[] key)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, key, KeySize, info: Encoding.ASCII.GetBytes("aldalix/udp/v1/ratchet"));

    /// <summary>
    /// Handles a retransmitted Confirm. Returns the cached AckHello packet
    /// if the packet is a Confirm carrying exactly this session's confirm
    /// MAC, or null if it is not or this session is not an authenticated one.
    /// </summary>
    public byte[] HandleLateConfirm(ReadOnlySpan<byte> packet)
    {
        if (ackPacket is null || confirmMac is null) return null;
        if (packet.Length != 1 + confirmMac.Length || packet[0] != (byte)SessionMessage.Confirm) return null;
        // The comparison runs in fixed time, so the response time does not reveal how many leading
        // MAC bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(packet[1..], confirmMac)) return null;
        // The same cached array is returned for every repeat.
        return ackPacket;
    }

    public void Dispose()
    {
        // Locks are always taken send then recv. Encode and decode each hold only one lock, so
        // this order cannot deadlock with them.
        lock (sendGate) lock (recvGate)
        {
            // A second Dispose returns here, so keys are not zeroed or disposed twice.
            if (disposed) return;
            disposed = true;
            send.Aead.Dispose();
            CryptographicOperations.ZeroMemory(send.Key);
            current.Aead.Dispose();
            CryptographicOperations.ZeroMemory(current.Key);
            if (previous is not null)
            {
                previous.Aead.Dispose();
                CryptographicOperations.ZeroMemory(previous.Key);
            }
        }
    }
}

/// <summary>
/// A sliding anti-replay window over sequence numbers, kept as a 2048-wide
/// bitmap (32 qwords) behind the highest counter seen.
/// </summary>
internal sealed class ReplayWindow
{
    /// <summary>Window width in bits.</summary>
    private const int Size = 2048;

    private readonly ulong[] bits = new ulong[Size / 64];
    private ulong highest;
    private bool any;

    /// <summary>Whether this counter has not been seen yet and is not older than the window.</summary>
    public bool CanAccept(ulong counter)
    {
        // Counters above the highest are accepted without a bit lookup, because Accept clears
        // their slots as the window slides.
        if (!any || counter > highest) return true;
        ulong behind = highest - counter;
        // With highest 5000, counter 2952 is 2048 behind and is rejected, because its slot may
        // already belong to a newer counter.
        if (behind >= Size) return false;
        // A slot is shared by counters 2048 apart, but behind < 2048 here means no newer counter
        // can have claimed it, so a set bit is this counter's own.
        return ((bits[(counter / 64) % 32] >> (int)(counter % 64)) & 1UL) == 0;
    }

    /// <summary>Records a counter as accepted, sliding the window forward if this is the newest one seen.</summary>
    public void Accept(ulong counter)
    {
        if (!any)
        {
            any = true;
            highest = counter;
            Array.Clear(bits);
            // The first counter seen becomes highest, whatever its value.
            bits[(counter / 64) % 32] |= 1UL << (int)(counter % 64);
            return;
        }

        if (counter > highest)
        {
            ulong advance = counter - highest;
            if (advance >= Size)
                Array.Clear(bits);
            else
                for (ulong c = highest + 1; c <= counter; c++)
                    bits[(c / 64) % 32] &= ~(1UL << (int)(c % 64));
            highest = counter;
        }

        bits[(counter / 64) % 32] |= 1UL << (int)(counter % 64);
    }
}

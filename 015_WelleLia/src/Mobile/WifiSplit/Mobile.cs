/*
 * Frames byte streams as a 4-byte big-endian length followed by the payload, and carries JSON
 * messages inside those frames. UdpReply builds address-prefixed datagrams. RelayAsync copies
 * bytes both ways between two sockets until both directions end or one fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Mobile.WifiSplit;

internal sealed record SplitResponse(bool Success, string Error = "", string Address = "");
internal static class SplitProtocol {
  internal const int MaxFrame = 65535;
  internal static async ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken token) {
    // The write side enforces MaxFrame, and the read side enforces the maximum its caller passes.
    if (payload.Length > MaxFrame) throw new InvalidDataException("Split frame is too large.");
    var header = new byte[4];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
    await stream.WriteAsync(header, token).ConfigureAwait(false);
    await stream.WriteAsync(payload, token).ConfigureAwait(false);
  }
  internal static async ValueTask<byte[]> ReadAsync(Stream stream, CancellationToken token, int maximum = MaxFrame) {
    var header = new byte[4];
    await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
    var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
    // A header with the high bit set reads as negative and is rejected. JSON reads cap frames at
    // 4096 bytes.
    if (length < 0 || length > maximum) throw new InvalidDataException("Invalid split frame length.");
    var payload = new byte[length];
    await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
    return payload;
  }
  internal static ValueTask WriteJsonAsync<T>(Stream stream, T value, CancellationToken token)
    => WriteAsync(stream, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value), token);
  internal static async ValueTask<T> ReadJsonAsync<T>(Stream stream, CancellationToken token)
    => System.Text.Json.JsonSerializer.Deserialize<T>(await ReadAsync(stream, token, 4096).ConfigureAwait(false))
       ?? throw new InvalidDataException("Missing split message.");
  internal static byte[] UdpReply(IPEndPoint endpoint, ReadOnlySpan<byte> payload) {
    var host = endpoint.Address.GetAddressBytes();
    // For an IPv4 sender and a 10-byte payload, the frame is 20 bytes: bytes 0–2 zero, byte 3 set
    // to 1, bytes 4–7 the address, bytes 8–9 the big-endian port, then the payload.
    var frame = new byte[6 + host.Length + payload.Length];
    frame[3] = host.Length == 4 ? (byte)1 : (byte)4;
    host.CopyTo(frame, 4);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4 + host.Length), checked((ushort)endpoint.Port));
    payload.CopyTo(frame.AsSpan(6 + host.Length));
    return frame;
  }
  internal static async Task RelayAsync(Socket left, Socket right, CancellationToken token) {
    // A linked source lets a failure in one direction cancel the other, as well as the caller's
    // token.
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
    using var source = new NetworkStream(left, false);
    using var target = new NetworkStream(right, false);
    async Task Copy(Stream from, Stream to, Socket destination) {
      try {
        await from.CopyToAsync(to, 65536, cts.Token).ConfigureAwait(false);
        // When one side reaches end of stream, its send half is shut down to pass the end along.
        // The other direction then has 30 s to finish before it is cancelled.
        try { destination.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
        cts.CancelAfter(TimeSpan.FromSeconds(30));
      } catch { cts.Cancel(); throw; }
    }
    // The streams do not own the sockets, so disposing them leaves both sockets open for the
    // caller to close.
    await Task.WhenAll(Copy(source, target, right), Copy(target, source, left)).ConfigureAwait(false);
  }
}

using System.Net;
using System.Net.Sockets;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using aldalix.libs.timer;
using aldalix.tun.host;

namespace aldalix.messenger.tuntap.client;

/// <summary>
/// One-shot sender: asks, and when accepted pushes the file. No control loop, no handler thread held past the decision — a refusal or a vanished receiver just drops the connection.
/// </summary>
public static class FileDropClient
{
    /// <param name="decisionWait">How long to wait for the user's answer.</param>
    /// <param name="idle">How long to wait for the integrity answer once all the bytes are on the wire.</param>
    public static async Task<FileDropResult> SendAsync(IPEndPoint target, string path, IProgress<long>? progress = null, CancellationToken token = default,
                                                       TimeSpan? decisionWait = null, TimeSpan? idle = null, IPAddress? localAddress = null)
    {
        // Whichever side gives up first decides what the user sees, so this wait must outlast the
        // receiver's.
        TimeSpan decision = decisionWait ?? TimeSpan.FromSeconds(150); // longer than the receiver's dialog, so it hangs up rather than us
        // Only used for the final answer after the hash is sent. The decision wait above does not
        // apply there.
        TimeSpan quiet = idle ?? TimeSpan.FromSeconds(30);
        try
        {
            FileInfo info = new(path);
            if( !info.Exists )
                return new(false, "no_such_file");
            string name = FileDropNames.Sanitize(info.Name);
            if( name.Length == 0 )
                return new(false, "bad_name");
            using TcpClient client = localAddress is null
                ? new() { NoDelay = true }
                : new(new IPEndPoint(localAddress, 0)) { NoDelay = true };
            using( CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(token) )
            {
                // Caps the connect at ten seconds. The exception filter below tells this timeout
                // ("unreachable") apart from the caller's own cancellation, which falls through to
                // "cancelled".
                connect.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    await client.ConnectAsync(target, connect.Token).ConfigureAwait(false);
                }
                catch( OperationCanceledException ) when( !token.IsCancellationRequested ) { return new(false, "unreachable"); }
                catch( SocketException ) { return new(false, "unreachable"); }
            }
            using NetworkStream stream = client.GetStream();
            // The header carries the name and length before any answer is awaited, so the receiver
            // can decide from it.
            await stream.WriteAsync(FileDropWire.Header(name, info.Length), token).ConfigureAwait(false);
            // The whole decision is the receiver's, but it is the only thing that may take this long without a byte moving.
            string? answer = await FileDropWire.ReadLineAsync(stream, 64, decision, token).ConfigureAwait(false);
            if( answer is null )
                return new(false, "connection_lost"); // closed without deciding
            // "NO x" reports x. Any other line that is not "OK" is "bad_answer".
            if( answer != "OK" )
                return new(false, answer.StartsWith("NO ", StringComparison.Ordinal) ? answer[3..] : "bad_answer");
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using( FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous) )
            {
                // Rent may hand back a larger array, and the reads below fill all of it. It goes
                // back to the pool even when the send fails.
                byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
                try
                {
                    long sent = 0;
                    int n;
                    while( (n = await file.ReadAsync(buffer, token).ConfigureAwait(false)) > 0 )
                    {
                        // Hashed before writing, so the digest covers exactly the bytes put on the
                        // wire.
                        hash.AppendData(buffer, 0, n);
                        await stream.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
                        sent += n;
                        progress?.Report(sent);
                    }
                    if( sent != info.Length ) // the file changed under us — the hash we would send still describes what the receiver would get, but it no longer describes what we promised
                        return new(false, "file_changed");
                }
                finally { ArrayPool<byte>.Shared.Return(buffer); }
            }
            // The 32 raw SHA-256 bytes follow the last file byte with no separator in between.
            await stream.WriteAsync(hash.GetHashAndReset(), token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
            string? result = await FileDropWire.ReadLineAsync(stream, 64, quiet, token).ConfigureAwait(false);
            // "NO x" and "BAD x" both report the text after the first space, x. Silence reports
            // "connection_lost".
            return result == "DONE" ? new(true, string.Empty) : new(false, result is null ? "connection_lost" : (result.StartsWith("NO ", StringComparison.Ordinal) || result.StartsWith("BAD ", StringComparison.Ordinal) ? result[(result.IndexOf(' ') + 1)..] : "bad_answer"));
        }
        catch( OperationCanceledException ) { return new(false, "cancelled"); }
        catch( TimeoutException ) { return new(false, "timeout"); }
        catch( Exception api ) when( api is IOException or SocketException or UnauthorizedAccessException )
        {
            // Only a read refused by the file system maps to "cannot_read_file". The other I/O and
            // socket errors are reported as a lost connection.
            return new(false, api is UnauthorizedAccessException ? "cannot_read_file" : "connection_lost");
        }
    }
}

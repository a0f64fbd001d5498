using System.Text;

namespace aldalix.messenger.tuntap.client;

/// <summary>
/// The file drop's lines: the sender's header "FILE size name", the answers "OK", "NO reason",
/// "DONE" and "BAD reason", each ended by a newline. A wait longer than the idle time for the next
/// byte throws <see cref="TimeoutException"/>.
/// </summary>
public static class FileDropWire
{
    const string Verb = "FILE";

    public static byte[] Header(string name, long length) => Encoding.UTF8.GetBytes($"{Verb} {length} {name}\n");

    public static bool TryParseHeader(string? line, out long size, out string name)
    {
        size = 0;
        name = string.Empty;
        if( line is null )
            return false;
        string[] parts = line.Split(' ', 3);
        if( parts.Length != 3 || parts[0] != Verb || !long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out size) )
            return false;
        name = parts[2];
        return true;
    }

    /// <summary>
    /// Reads one line byte by byte, so nothing after its newline is taken from the stream. Null when
    /// the stream ends first or the line is longer than <paramref name="max"/> bytes.
    /// </summary>
    public static async Task<string?> ReadLineAsync(Stream stream, int max, TimeSpan idle, CancellationToken token)
    {
        byte[] buffer = new byte[max + 1];
        int length = 0;
        while( true )
        {
            int n = await ReadAsync(stream, buffer, length, 1, idle, token).ConfigureAwait(false);
            if( n == 0 )
                return null;
            if( buffer[length] == (byte)'\n' )
                return Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\r');
            if( ++length > max )
                return null;
        }
    }

    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken token)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async Task<int> ReadAsync(Stream stream, byte[] buffer, int offset, int count, TimeSpan idle, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(idle);
        try
        {
            return await stream.ReadAsync(buffer.AsMemory(offset, count), timeout.Token).ConfigureAwait(false);
        }
        catch( OperationCanceledException ) when( !token.IsCancellationRequested )
        {
            throw new TimeoutException();
        }
    }

    /// <summary>Fills exactly <paramref name="count"/> bytes; the stream ending first throws <see cref="EndOfStreamException"/>.</summary>
    public static async Task ReadExactAsync(Stream stream, byte[] buffer, int count, TimeSpan idle, CancellationToken token)
    {
        int read = 0;
        while( read < count )
        {
            int n = await ReadAsync(stream, buffer, read, count - read, idle, token).ConfigureAwait(false);
            if( n == 0 )
                throw new EndOfStreamException();
            read += n;
        }
    }
}

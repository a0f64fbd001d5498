using SFTPServer.Services;

namespace WelleLia.Terminal;

/// <summary>
/// Adapts a pair of byte streams to the channel SFTPServer expects, so the
/// helper can serve the v3 protocol over its standard input and output.
/// </summary>
internal sealed class StreamSftpChannel : ISftpChannel
{
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly object _writeGate = new();
    private volatile bool _closed;

    public StreamSftpChannel(Stream input, Stream output)
    {
        _input = input;
        _output = output;
    }

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? EofReceived;
    public event EventHandler? CloseReceived;

    public void Run()
    {
        var buffer = new byte[64 * 1024];
        // A SendClose from the subsystem stops the loop before the next read.
        while (!_closed)
        {
            var read = _input.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            // Each chunk is passed as a new array, so the read buffer can be reused.
            DataReceived?.Invoke(this, buffer[..read]);
        }
        EofReceived?.Invoke(this, EventArgs.Empty);
    }

    public void SendData(byte[] data)
    {
        // Serializes writes so replies from different threads do not interleave on the output.
        lock (_writeGate)
        {
            _output.Write(data, 0, data.Length);
            _output.Flush();
        }
    }

    /// <summary>
    /// Does nothing; the stream stays open until the process exits.
    /// </summary>
    public void SendEof() { }

    public void SendClose(uint? exitCode = null) => _closed = true;
}

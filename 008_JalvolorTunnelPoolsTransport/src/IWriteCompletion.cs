using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>Flushes and completes the local send side without aborting receives.</summary>
public interface IWriteCompletion
{
    /// <summary>
    /// The peer can see end of stream once this completes.
    /// </summary>
    ValueTask CompleteWritesAsync();
}

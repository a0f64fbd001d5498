using System;
using System.Threading;

namespace WelleLia.Interfaces;

// Shared lifecycle contract for client–server connection acceptors.
public interface IClientAcceptor : IDisposable
{
    /// <param name="cancellationToken">
    /// Hard tunnel lifetime: linked into the acceptor so the owner can cancel it
    /// without holding a reference to the acceptor.
    /// </param>
    void Start(WelleLia.Models.ClientRelayPort clientRelayPort, CancellationToken cancellationToken);
    /// <summary>
    /// Cancels the work; Dispose also unregisters handlers and runs OnDispose.
    /// </summary>
    void Stop();
    /// <summary>
    /// Invoked from Dispose so the owner can release its reference.
    /// </summary>
    Action OnDispose { get; set; }
}

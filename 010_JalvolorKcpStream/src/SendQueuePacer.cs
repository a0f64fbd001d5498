/*
 * Holds back senders while a peer's reliable queue on a channel exceeds a limit. There is one
 * pacer per NetPeer, kept in a ConditionalWeakTable. Each over-limit call adds a waiter, and a
 * single polling loop checks all waiters every TickMs, releasing those whose queue has dropped to
 * the limit. The loop ends when no waiters remain and is restarted by the next waiter.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LiteNetLib;

namespace Jalvolor.KcpStream;

/// <summary>
/// Slows new sends on a reliable channel while LiteNetLib still has excess un-ACKed packets.
/// </summary>
public sealed class SendQueuePacer
{
    private const int TickMs = 5;

    private static readonly ConditionalWeakTable<NetPeer, SendQueuePacer> s_pacers = new();

    private readonly object _gate = new();
    private readonly NetPeer _peer;
    private readonly List<Waiter> _waiters = new();
    private bool _running;

    private sealed class Waiter
    {
        public byte Channel;
        public int Limit;
        public readonly TaskCompletionSource<bool> Tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenRegistration Registration;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SendQueuePacer For(NetPeer peer) =>
        s_pacers.GetValue(peer, p => new SendQueuePacer(p));

    private SendQueuePacer(NetPeer peer) => _peer = peer;

    /// <summary>
    /// Returns a completed task at once when the peer is disconnected or the queue is already
    /// within the limit.
    /// </summary>
    public Task WaitUntilQueueBelowAsync(byte channel, int limit, CancellationToken ct)
    {
        if (_peer.ConnectionState != ConnectionState.Connected ||
            _peer.GetPacketsCountInReliableQueue(channel, true) <= limit)
            return Task.CompletedTask;

        var w = new Waiter { Channel = channel, Limit = limit };
        if (ct.CanBeCanceled)
        {
            // Cancellation fails the task right away; the waiter itself is removed on the next
            // tick.
            w.Registration = ct.Register(static s =>
                ((Waiter)s!).Tcs.TrySetCanceled(), w);
        }

        lock (_gate)
        {
            _waiters.Add(w);
            // _running is set and cleared under _gate, so at most one loop runs, and a waiter
            // added just as a loop stops starts a new one.
            if (!_running)
            {
                _running = true;
                _ = RunAsync();
            }
        }

        return w.Tcs.Task;
    }

    private async Task RunAsync()
    {
        while (true)
        {
            await Task.Delay(TickMs).ConfigureAwait(false);

            var connected = _peer!.ConnectionState == ConnectionState.Connected;
            lock (_gate)
            {
                // Walks backwards so RemoveAt does not skip entries. A waiter is released when it
                // is already cancelled, when the peer is disconnected, when the queue count is
                // within its limit, or when the query throws.
                for (var i = _waiters.Count - 1; i >= 0; i--)
                {
                    var w = _waiters[i];
                    var release = w.Tcs.Task.IsCompleted || !connected;
                    if (!release)
                    {
                        try
                        {
                            release = _peer.GetPacketsCountInReliableQueue(w.Channel, true)
                                      <= w.Limit;
                        }
                        catch
                        {
                            release = true;
                        }
                    }

                    if (release)
                    {
                        _waiters.RemoveAt(i);
                        w.Registration.Dispose();
                        // Has no effect on a task that was already cancelled.
                        w.Tcs.TrySetResult(true);
                    }
                }

                if (_waiters.Count == 0)
                {
                    _running = false;
                    break;
                }
            }
        }
    }
}

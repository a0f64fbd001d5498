using LiteNetLib;

namespace Jalvolor.KcpStream;

public sealed partial class LiteChannelStream
{
    /// <summary>
    /// Ends the write half: later writes fail, and one Fin frame goes out on the stream's data
    /// channel, so the peer sees it after every data frame already sent. Reading goes on until
    /// the peer's own Fin.
    /// </summary>
    public void CloseWrite()
    {
        Interlocked.Exchange(ref _writeClosed, 1);
        if (Interlocked.Exchange(ref _finSent, 1) == 0)
        {
            try
            {
                if (_peer.ConnectionState == ConnectionState.Connected)
                {
                    var h = new byte[Framing.HeaderSize];
                    int n = Framing.Write(h, FrameType.Fin, _id, ReadOnlySpan<byte>.Empty);
                    _peer.Send(h, 0, n, LnCh.PickDataChannel(_id), DeliveryMethod.ReliableOrdered);
                }
            }
            catch
            {
                /* ignore */
            }
        }
        NotifyClosedOnce();
    }
}

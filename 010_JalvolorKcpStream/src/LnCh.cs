/*
 * Fixed channel layout for LiteNetLib: channel 0 carries control frames and the rest carry data.
 */
using System.Runtime.CompilerServices;

namespace Jalvolor.KcpStream;

/// <summary>
/// Reliable ordered channels: 0 = control, 1..63 = data.
/// </summary>
public static class LnCh
{
    public const byte CONTROL = 0;
    public const int CHANNELS = 64;

    /// <summary>
    /// Maps non-negative ids onto 1..63: id 0 gives 1, id 62 gives 63, and id 63 wraps to 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte PickDataChannel(int streamId) => (byte)(1 + (streamId % 63));
}

/*
 * Frame kinds, stored as the first header byte that Framing writes.
 */
namespace Jalvolor.KcpStream;

public enum FrameType : byte
{
    Open = 0,
    Data = 1,
    Fin = 2,
    Pause = 3,
    Resume = 4,
}

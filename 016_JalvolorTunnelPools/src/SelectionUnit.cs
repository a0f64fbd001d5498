/*
 * Lists the units at which a backend selection can be made.
 */
namespace Jalvolor.TunnelPools;

public enum SelectionUnit
{
    HttpRequest = 0,
    Connection = 1,
    DatagramFlow = 2,
    ConnectionAndFlow = 3,
    Backend = 4,
}

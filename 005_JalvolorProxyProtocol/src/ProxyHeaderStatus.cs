/*
 * Declares seven status values; an unassigned ProxyHeaderStatus defaults to Proxied, the
 * zero-valued first member.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Jalvolor.ProxyProtocol
{
    public enum ProxyHeaderStatus
    { 
        Proxied,
        Unknown,
        Missing,
        Malformed,
        TooLong,
        Timeout,
        Closed
    }
}

/*
 * Holds one parsed CIDR block: its network and broadcast addresses, prefix length, their byte
 * forms and the source text.
 */
using System.Collections.Concurrent;
using System.Net;
using SNIAndYarp.WAF.Config;
using SNIAndYarp.WAF.Rules;

namespace SNIAndYarp.WAF;

#region CidrRange

public struct CidrRange
{
    public IPAddress NetworkAddress;
    public IPAddress BroadcastAddress;
    public int PrefixLength;
    public byte[] NetworkBytes;
    public byte[] BroadcastBytes;
    public string Original;
}

#endregion CidrRange

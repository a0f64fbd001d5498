/*
 * Reads and writes the payload of a direct-tcpip channel open. After the base channel-open fields
 * come host, port, originator address and originator port, with the two strings encoded as ASCII.
 */
using System.Text;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;

namespace WelleLia.Terminal;

/// <summary>
/// SSH direct-tcpip channel open (RFC 4254 §7.2).
/// </summary>
public sealed class DirectTcpipOpenMessage : ChannelOpenMessage
{
    public const string TypeName = "direct-tcpip";
    public string Host { get; set; } = "";
    public uint Port { get; set; }
    public string OriginatorAddress { get; set; } = "";
    public uint OriginatorPort { get; set; }

    public DirectTcpipOpenMessage() => ChannelType = TypeName;

    /// <summary>
    /// Must read the fields in the same order OnWrite writes them, so a written message reads back
    /// unchanged.
    /// </summary>
    protected override void OnRead(ref SshDataReader reader)
    {
        base.OnRead(ref reader);
        Host = reader.ReadString(Encoding.ASCII);
        Port = reader.ReadUInt32();
        OriginatorAddress = reader.ReadString(Encoding.ASCII);
        OriginatorPort = reader.ReadUInt32();
    }

    protected override void OnWrite(ref SshDataWriter writer)
    {
        base.OnWrite(ref writer);
        writer.Write(Host, Encoding.ASCII);
        writer.Write(Port);
        writer.Write(OriginatorAddress, Encoding.ASCII);
        writer.Write(OriginatorPort);
    }
}

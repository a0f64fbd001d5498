using System.Text;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;

namespace WelleLia.Terminal;

/// <summary>SSH "window-change" channel request (RFC 4254 §6.7).</summary>
public sealed class WindowChangeRequestMessage : ChannelRequestMessage
{
    public uint Columns { get; set; }
    public uint Rows { get; set; }
    public uint WidthPixels { get; set; }
    public uint HeightPixels { get; set; }

    public WindowChangeRequestMessage() => RequestType = "window-change";

    protected override void OnRead(ref SshDataReader reader)
    {
        base.OnRead(ref reader);
        Columns = reader.ReadUInt32();
        Rows = reader.ReadUInt32();
        WidthPixels = reader.ReadUInt32();
        HeightPixels = reader.ReadUInt32();
    }

    protected override void OnWrite(ref SshDataWriter writer)
    {
        base.OnWrite(ref writer);
        writer.Write(Columns);
        writer.Write(Rows);
        writer.Write(WidthPixels);
        writer.Write(HeightPixels);
    }
}

/// <summary>SSH "env" channel request (RFC 4254 §6.4).</summary>
public sealed class EnvironmentRequestMessage : ChannelRequestMessage
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;

    public EnvironmentRequestMessage() => RequestType = "env";

    protected override void OnRead(ref SshDataReader reader)
    {
        base.OnRead(ref reader);
        Name = reader.ReadString(Encoding.UTF8);
        Value = reader.ReadString(Encoding.UTF8);
    }

    protected override void OnWrite(ref SshDataWriter writer)
    {
        base.OnWrite(ref writer);
        writer.Write(Name, Encoding.UTF8);
        writer.Write(Value, Encoding.UTF8);
    }
}

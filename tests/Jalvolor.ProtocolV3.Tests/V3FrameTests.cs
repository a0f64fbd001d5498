using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Jalvolor.ProtocolV3;

namespace Jalvolor.ProtocolV3.Tests;

public class V3FrameTests
{
    [Fact]
    public void CodecAndParserRoundTripAcrossSplitReads()
    {
        var identity = new TunnelBackendIdentity { SessionId = Guid.NewGuid(), TunnelId = Guid.NewGuid(), BackendId = Guid.NewGuid(), Generation = Guid.NewGuid(), Epoch = 2, PoolVersion = 3 };
        var command = new TunnelBackendCommand { ContractVersion = 1, Identity = identity };
        var bytes = V3FrameCodec.Encode(V3FrameType.Command, command, correlationId: 42, flags: 7)
            .Concat(V3FrameCodec.Encode(V3FrameType.Ping, ReadOnlySpan<byte>.Empty)).ToArray();
        Assert.Equal(V3Protocol.Magic, bytes[..4]);
        using var parser = new V3FrameParser(initialSize: 20);
        parser.Append(bytes.AsSpan(0, 25));
        Assert.False(parser.TryRead(out _)); // header seen, payload incomplete
        parser.Append(bytes.AsSpan(25));
        Assert.True(parser.TryRead(out var frame));
        Assert.Equal((V3FrameType.Command, (ushort)7, 42L), (frame.Type, frame.Flags, frame.CorrelationId));
        Assert.Equal(command, frame.Deserialize<TunnelBackendCommand>());
        Assert.True(parser.TryRead(out var ping));
        Assert.Equal(V3FrameType.Ping, ping.Type);
        Assert.Equal(0, parser.Length);
    }

    [Fact]
    public void ParserRejectsBadStreams()
    {
        using (var parser = new V3FrameParser())
        {
            parser.Append("XXXX"u8);
            Assert.Throws<V3ProtocolException>(() => parser.TryRead(out _)); // magic checked before a full header
        }
        var frame = V3FrameCodec.Encode(V3FrameType.Ping, ReadOnlySpan<byte>.Empty);
        foreach (var (index, value) in new[] { (4, (byte)2), (5, (byte)99) })
        {
            var bad = (byte[])frame.Clone(); bad[index] = value;
            using var parser = new V3FrameParser();
            parser.Append(bad);
            Assert.Throws<V3ProtocolException>(() => parser.TryRead(out _));
        }
        var huge = (byte[])frame.Clone();
        BinaryPrimitives.WriteInt32BigEndian(huge.AsSpan(8), 1024);
        using (var small = new V3FrameParser(maxFrameSize: 100))
        {
            small.Append(huge);
            Assert.Throws<V3ProtocolException>(() => small.TryRead(out _));
        }
        Assert.Throws<V3ProtocolException>(() => new V3Frame(V3FrameType.Result, 0, 0, "null"u8.ToArray()).Deserialize<TunnelBackendStatus>());
    }

    [Fact]
    public void ClientEventsAreBoundToTheRegisteredToken()
    {
        var domain = new V3ClientEvent { Process = "GetDomain", Body = Encoding.UTF8.GetBytes("""{"Item1":"forged","Item4":"x.example"}""") };
        using (var json = JsonDocument.Parse(domain.BindBody("token")))
        {
            Assert.Equal("token", json.RootElement.GetProperty("Item1").GetString());
            Assert.Equal("x.example", json.RootElement.GetProperty("Item4").GetString());
        }
        var history = new V3ClientEvent { Process = V3ClientEvent.InsertProxyIpHistory, CommandId = Guid.NewGuid(), Body = Encoding.UTF8.GetBytes("""{"ip":" ::ffff:10.0.0.1 ","isHealth":false}""") };
        Assert.True(history.IsBestEffort);
        Assert.Equal(history.CommandId, history.BindCommandId());
        using (var json = JsonDocument.Parse(history.BindBody("token")))
        {
            Assert.Equal("10.0.0.1", json.RootElement.GetProperty("Item2").GetString());
            Assert.False(json.RootElement.GetProperty("Item3").GetBoolean());
        }
        Assert.Throws<V3ProtocolException>(() => new V3ClientEvent { Process = V3ClientEvent.InsertProxyIpHistory, Body = "{\"IP\":\"nope\"}"u8.ToArray() }.BindBody("t"));
        Assert.Throws<V3ProtocolException>(() => new V3ClientEvent { Process = "Other", Body = "{}"u8.ToArray() }.BindBody("t"));
        Assert.Throws<V3ProtocolException>(() => new V3ClientEvent { Process = "GetDomain", Body = new byte[16 * 1024 + 1] }.BindBody("t"));
    }
}

/*
 * Buffers bytes from a stream and splits them into V3 frames, each a 20-byte header plus a
 * length-prefixed payload. Callers Append data as it arrives, then call TryRead until it returns
 * false. Each frame read is copied out and its bytes are dropped from the front of a buffer rented
 * from the shared ArrayPool, which is returned on Dispose.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
namespace Jalvolor.ProtocolV3;
/// <summary>
/// Type codes count up from 1, so ClientEvent is 10, and TryRead rejects any type byte outside this
/// set.
/// </summary>
public enum V3FrameType : byte { ServerHello=1, ClientHello, Command, Ack, Result, ResultAck, Ping, Pong, GoAway, ClientEvent }
public enum V3AckKind { Received=1 }
public enum TunnelBackendTransport { Tcp=1, Udp, TcpAndUdp }
public enum V3ResultStatus { Completed=1, Failed, Indeterminate }
public sealed class V3FrameParser : IDisposable {
 const int HeaderSize=20; const byte ProtocolVersion=3;
 byte[] _buffer; readonly int _maxFrameSize; bool _disposed;
 public int Length { get;private set; }
 /// <summary>
 /// A start size below the header is raised to 20. The rental is capped at the largest buffer ever
 /// allowed, though the pool may return a larger array.
 /// </summary>
 public V3FrameParser(int initialSize=16384,int maxFrameSize=10485760){ if(initialSize<HeaderSize)initialSize=HeaderSize; if(maxFrameSize<=0)throw new ArgumentOutOfRangeException(nameof(maxFrameSize)); _buffer=ArrayPool<byte>.Shared.Rent(Math.Min(initialSize,maxFrameSize+HeaderSize)); _maxFrameSize=maxFrameSize; }
 public void Append(ReadOnlySequence<byte> data){ foreach(var s in data)Append(s.Span); }
 /// <summary>
 /// The checked sum throws on overflow instead of wrapping, and EnsureCapacity rejects totals over
 /// the limit before anything is copied.
 /// </summary>
 public void Append(ReadOnlySpan<byte> data){ ThrowIfDisposed(); EnsureCapacity(checked(Length+data.Length)); data.CopyTo(_buffer.AsSpan(Length)); Length+=data.Length; }
 /// <summary>
 /// Header layout, big-endian: magic first, byte 4 version, byte 5 type, bytes 6-7 flags, 8-11
 /// payload length, 12-19 correlation id. The magic is checked before a full header arrives so a bad
 /// stream fails early. A frame is consumed only once complete; for example, length 100 needs 120
 /// buffered bytes.
 /// </summary>
 public bool TryRead(out V3Frame frame){ ThrowIfDisposed(); frame=null!; if(Length<V3Protocol.Magic.Length)return false; if(!_buffer.AsSpan(0,V3Protocol.Magic.Length).SequenceEqual(V3Protocol.Magic))throw new V3ProtocolException("Invalid V3 frame magic."); if(Length<HeaderSize)return false; if(_buffer[4]!=ProtocolVersion)throw new V3ProtocolException($"Unsupported protocol version {_buffer[4]}."); byte raw=_buffer[5]; if(!Enum.IsDefined(typeof(V3FrameType),raw))throw new V3ProtocolException($"Unknown V3 frame type {raw}."); int len=BinaryPrimitives.ReadInt32BigEndian(_buffer.AsSpan(8,4)); if(len<0||len>_maxFrameSize)throw new V3ProtocolException($"Invalid V3 payload length {len}."); int total=checked(HeaderSize+len); if(Length<total)return false; ushort flags=BinaryPrimitives.ReadUInt16BigEndian(_buffer.AsSpan(6,2)); long correlationId=BinaryPrimitives.ReadInt64BigEndian(_buffer.AsSpan(12,8)); frame=new V3Frame((V3FrameType)raw,flags,correlationId,_buffer.AsSpan(HeaderSize,len).ToArray()); Consume(total); return true; }
 /// <summary>
 /// Bytes of any following frame shift to index 0, so the next header always starts there.
 /// </summary>
 void Consume(int count){ if(count>=Length){Length=0;return;} Buffer.BlockCopy(_buffer,count,_buffer,0,Length-count); Length-=count; }
 /// <summary>
 /// Example: with a 16384-byte buffer needing 40000 bytes, the size doubles to 32768, then 65536,
 /// clamped to max. Only the Length live bytes are copied.
 /// </summary>
 void EnsureCapacity(int needed){ int max=checked(_maxFrameSize+HeaderSize); if(needed>max)throw new V3ProtocolException($"Buffered V3 data exceeds {max} bytes."); if(needed<=_buffer.Length)return; int requested=_buffer.Length; while(requested<needed)requested=Math.Min(checked(requested*2),max); var n=ArrayPool<byte>.Shared.Rent(requested); Buffer.BlockCopy(_buffer,0,n,0,Length); ArrayPool<byte>.Shared.Return(_buffer); _buffer=n; }
 void ThrowIfDisposed()=>ObjectDisposedException.ThrowIf(_disposed,this);
 /// <summary>
 /// The _disposed check stops the array going back to the pool twice, and any later call throws
 /// ObjectDisposedException.
 /// </summary>
 public void Dispose(){ if(_disposed)return; _disposed=true; ArrayPool<byte>.Shared.Return(_buffer); _buffer=Array.Empty<byte>(); Length=0; }
}

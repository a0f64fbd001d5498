/*
 * WebSocket frame opcodes as byte values; 0x3 to 0x7 and 0xB to 0xF match no member.
 */
namespace VlessServer.WebSocket;

public enum WebSocketOpcode : byte
{
    Continuation = 0x0,
    Text = 0x1,
    Binary = 0x2,
    Close = 0x8,
    Ping = 0x9,
    Pong = 0xA
}

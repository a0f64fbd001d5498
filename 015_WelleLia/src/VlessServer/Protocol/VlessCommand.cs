/*
 * Command byte values start at 0x01, so a zero byte matches no member.
 */
namespace VlessServer.Protocol;

public enum VlessCommand : byte
{
    Tcp = 0x01,
    Udp = 0x02,
    Mux = 0x03
}

using System;
using System.Threading.Tasks;

namespace aldalix.tun.hook
{
    /// <summary>
    /// 一个包钩子：描述自己观察与改写包的级别。
    /// </summary>
    public interface IAldalixTunPacketHook
    {
        /// <summary>
        /// 这个钩子的名字，仅用于配置与排查问题。
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 它想观察的入向（远端到本端）包的范围。
        /// </summary>
        AldalixTunPacketHookLevel ReadLevel { get; }

        /// <summary>
        /// 它想观察并可能改写的出向（本端到远端）包的范围。
        /// </summary>
        AldalixTunPacketHookLevel WriteLevel { get; }

        /// <summary>
        /// 读到一个入向（远端向本端）的包。
        /// </summary>
        /// <param name="packet">payload-only 零拷贝借出的包</param>
        /// <returns>协议变化标记 与 真改动，无则零</returns>
        (AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges) Read(ReadOnlyMemory<byte> packet);

        /// <summary>
        /// 写入一个出向（本端向远端）的包，允许钩子直接修改原包
        /// </summary>
        /// <param name="packet">可写的包</param>
        /// <param name="originDstIp">包原本发往的目的地的 IPv4，主要用于 SNAT 钩子判断出向是不是偷渡包</param>
        /// <param name="srcId">源主机的 nodeId，即这个包来自哪台对端主机</param>
        /// <returns>用途与上一个方法同样的 flag 和 真改动 flag</returns>
        ValueTask<(AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges)> WriteAsync(
            ReadOnlyMemory<byte> packet, uint originDstIp, string srcId);

        /// <summary>
        /// 入站的 IPv6 流量是否允许被投递进 TUN（默认允许）
        /// </summary>
        ValueTask<bool> AllowIpv6Async(ReadOnlyMemory<byte> packet, string srcId) => ValueTask.FromResult(true);
    }
}

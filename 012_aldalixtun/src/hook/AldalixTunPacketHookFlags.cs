using System;

namespace aldalix.tun.hook
{
    /// <summary>
    /// 钩子处理一个包后的结果：被钩子接管（不再投递）或丢弃。
    /// </summary>
    [Flags]
    public enum AldalixTunPacketHookFlags
    {
        None = 0,
        HookConsumed = 1,
        Drop = 2,
    }
}

namespace aldalix.tun.hook
{
    /// <summary>
    /// 钩子观察包的级别：从最先（Priority）到只看路由后的包（Routed）。
    /// </summary>
    public enum AldalixTunPacketHookLevel
    {
        Priority,
        Exend,
        Transport,
        Routed,
    }
}

using System.Net;

namespace aldalix.messenger.tuntap.lease
{
    /// <summary>
    /// 租约信息
    /// </summary>
    public sealed class LeaseInfo
    {
        /// <summary>
        /// ip地址
        /// </summary>
        public IPAddress IP { get; set; } = IPAddress.Any;
        /// <summary>
        /// 附属子网前缀长度
        /// </summary>
        public byte PrefixLength { get; set; } = (byte)24;
        /// <summary>
        /// 区域
        /// </summary>
        public string Name { get; set; } = "aldalix";
        /// <summary>
        /// 子区域
        /// </summary>
        public string SubName { get; set; } = string.Empty;
        /// <summary>
        /// 附属子网列表
        /// </summary>
        public List<LeaseSubInfo> Subs { get; set; } = new List<LeaseSubInfo>();
        /// <summary>
        /// Network MTU.
        /// </summary>
        public int Mtu { get; set; } = 1_400;
        /// <summary>
        /// 可变子网掩码状态
        /// </summary>
        public TuntapVlsmStatus VlsmStatus { get; set; } = TuntapVlsmStatus.OneWay;

        /// <summary>
        /// 最大报文段长度优化
        /// </summary>
        public int MssFix { get; set; } = 0;
    }

    /// <summary>
    /// 附属子网
    /// </summary>
    public sealed class LeaseSubInfo
    {
        /// <summary>
        /// ip地址
        /// </summary>
        public IPAddress IP { get; set; } = IPAddress.Any;
        /// <summary>
        /// 附属子网前缀长度
        /// </summary>
        public byte PrefixLength { get; set; } = (byte)32;
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }


    /// <summary>
    /// 租约 缓存的 用户信息
    /// </summary>
    public sealed class LeaseCacheUserInfo
    {
        /// <summary>
        /// id
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// ip
        /// </summary>
        public uint IP { get; set; }
        /// <summary>
        /// 最后记录时间
        /// </summary>
        public DateTime LastTime { get; set; } = DateTime.Now;
    }
}

/*
 * Plain data holder pairing a 32-bit address and prefix length with destination fields and a typed
 * value.
 */
namespace aldalix.libs
{
    public sealed class CidrAddInfo<T>
    {
        public UInt32 IPAddress { get; set; }
        public byte PrefixLength { get; set; }

        public UInt32 DstIp { get; set; }
        public UInt32 DstPrefixValue { get; set; }
        public T Value { get; set; }
    }
}

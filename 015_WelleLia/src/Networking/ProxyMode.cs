/*
 * Proxy selection mode; Direct, the first member, is the default zero value.
 */
namespace WelleLia.Networking;

public enum ProxyMode
{
    Direct,
    Explicit,
    Environment
}

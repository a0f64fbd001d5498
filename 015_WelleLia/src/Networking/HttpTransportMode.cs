/*
 * Choice of HTTP transport; Auto, the first member, is the default zero value.
 */
namespace WelleLia.Networking;

public enum HttpTransportMode
{
    Auto,
    Https,
    Raw
}

/*
 * Adds nothing and uses the interface's default Get unchanged.
 */
namespace aldalix.messenger.tuntap.client
{
    public sealed class TuntapSystemInformation : ITuntapSystemInformation
    {
    }
}

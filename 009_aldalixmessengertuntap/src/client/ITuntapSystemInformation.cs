/*
 * Get joins the OS description with "fnos" and "Docker" markers, each present only when its
 * environment variable is non-blank.
 */
using System.Runtime.InteropServices;

namespace aldalix.messenger.tuntap.client;

public interface ITuntapSystemInformation
{
    public string Get()
    {
        return $"{RuntimeInformation.OSDescription} {(!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ALDALIX_IS_FNOS"))?"fnos":"")} {(!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ALDALIX_IS_DOCKER"))?"Docker":"")}";
    }
}

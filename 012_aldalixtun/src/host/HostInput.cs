using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace aldalix.tun.host;

/// <summary>Checks every value before it is spliced into a command, a rule text or a script, so a
/// name can never carry options, quotes or a second command.</summary>
public static class HostInput
{
    /// <summary>The value when the check passed; otherwise throws.</summary>
    public static string Require(string what, bool ok, string? value)
    {
        if (!ok || value is null)
        {
            throw new ArgumentException($"invalid {what}: '{value}'");
        }

        return value;
    }

    /// <summary>A kernel interface name (Linux, macOS): at most 15 plain characters.</summary>
    public static bool IsInterfaceName(string? value) =>
        value is not null && Regex.IsMatch(value, @"^[A-Za-z0-9_.-]{1,15}$") && !value.StartsWith('-');

    /// <summary>A Windows interface alias: letters, digits, spaces and a few marks, no quotes.</summary>
    public static bool IsInterfaceAlias(string? value) =>
        value is not null && value.Trim() == value && Regex.IsMatch(value, @"^[\p{L}\p{N} _.()#-]{1,128}$")
        && !value.StartsWith('-');

    /// <summary>A dotted-quad IPv4 address.</summary>
    public static bool IsIPv4(string? value) =>
        value is not null && Regex.IsMatch(value, @"^\d{1,3}(\.\d{1,3}){3}$")
        && IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>IPv4 address/prefix, prefix 0-32.</summary>
    public static bool IsCidr(string? value)
    {
        var parts = value?.Split('/');
        return parts is { Length: 2 } && IsIPv4(parts[0])
            && Regex.IsMatch(parts[1], @"^\d{1,2}$") && int.Parse(parts[1]) <= 32;
    }

    /// <summary>IPv6 address/prefix, prefix 0-128.</summary>
    public static bool IsCidr6(string? value)
    {
        var parts = value?.Split('/');
        return parts is { Length: 2 } && Regex.IsMatch(parts[0], @"^[0-9A-Fa-f:.]+$")
            && IPAddress.TryParse(parts[0], out var address) && address.AddressFamily == AddressFamily.InterNetworkV6
            && Regex.IsMatch(parts[1], @"^\d{1,3}$") && int.Parse(parts[1]) <= 128;
    }

    /// <summary>One DNS label such as the zone "aldalix".</summary>
    public static bool IsDnsLabel(string? value) =>
        value is not null && Regex.IsMatch(value, @"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?$");
}

namespace Jalvolor.HttpTransport;

/// <summary>
/// Derives a node's reserved HTTPS transport host names from its node id (the node's own DNS
/// name): the primary alias is "transport-" followed by the node name, which is the gateway host
/// clients build, and the other aliases put a role suffix on the first label.
/// </summary>
public static class HttpTransportServerIdentity
{
    public static bool TryGetAliases(string? serverId, out string sourceAlias, out string destinationAlias)
    {
        sourceAlias = destinationAlias = string.Empty;
        if (!TrySplit(serverId, out var first, out var rest)) return false;
        sourceAlias = "transport-" + first + "." + rest;
        destinationAlias = "transport-" + first + "-dst." + rest;
        return true;
    }

    public static bool TryGetSecondaryAliases(string? serverId, out string filesAlias, out string cloudAlias)
    {
        filesAlias = cloudAlias = string.Empty;
        if (!TrySplit(serverId, out var first, out var rest)) return false;
        filesAlias = "transport-" + first + "-files." + rest;
        cloudAlias = "transport-" + first + "-cloud." + rest;
        return true;
    }

    /// <summary>
    /// The node id must be a DNS name of at least two labels, and the longest derived label
    /// (first label + "-files" after "transport-") must still fit in 63 characters.
    /// </summary>
    private static bool TrySplit(string? serverId, out string first, out string rest)
    {
        first = rest = string.Empty;
        var id = serverId?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(id) || id.Length > 230 || Uri.CheckHostName(id) != UriHostNameType.Dns) return false;
        int dot = id.IndexOf('.');
        if (dot <= 0 || dot == id.Length - 1 || dot > 63 - "transport--files".Length) return false;
        if (!id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.')) return false;
        first = id[..dot];
        rest = id[(dot + 1)..];
        return true;
    }
}

using System.Text;

namespace SNIAndYarp.Services;

/// <summary>Reads the server_name extension from a TLS ClientHello record.</summary>
public static class SniParser
{
    /// <summary>Returns the first host_name entry, or null when the bytes hold no complete ClientHello with SNI.</summary>
    public static string? Extract(byte[] buffer, int length)
    {
        try
        {
            // Record header (5) + handshake header (4) + version (2) + random (32).
            if (length < 43 || buffer[0] != 0x16 || buffer[5] != 0x01) return null;
            var pos = 43;
            pos += 1 + buffer[pos];                                   // session id
            if (pos + 2 > length) return null;
            pos += 2 + ((buffer[pos] << 8) | buffer[pos + 1]);         // cipher suites
            if (pos + 1 > length) return null;
            pos += 1 + buffer[pos];                                   // compression methods
            if (pos + 2 > length) return null;
            var extEnd = pos + 2 + ((buffer[pos] << 8) | buffer[pos + 1]);
            pos += 2;
            while (pos + 4 <= Math.Min(extEnd, length))
            {
                var type = (buffer[pos] << 8) | buffer[pos + 1];
                var len = (buffer[pos + 2] << 8) | buffer[pos + 3];
                pos += 4;
                if (type == 0 && pos + 5 <= length)
                {
                    // server_name_list length (2), name type (1), name length (2), name.
                    var nameLen = (buffer[pos + 3] << 8) | buffer[pos + 4];
                    if (buffer[pos + 2] != 0 || pos + 5 + nameLen > length) return null;
                    return Encoding.ASCII.GetString(buffer, pos + 5, nameLen);
                }
                pos += len;
            }
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }
}

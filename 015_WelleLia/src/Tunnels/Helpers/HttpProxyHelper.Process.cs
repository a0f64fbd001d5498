using System.Net;
using System.Text;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace WelleLia.Tunnels.Helpers;

public sealed partial class HttpProxyHelper
{
    /// <summary>
    /// Answers one proxy request whose headers are in headerBuf: checks the credentials and the
    /// tunnel's destination access list, opens the destination (egress, environment upstream or
    /// direct), then runs the CONNECT tunnel or forwards the plain HTTP request.
    /// </summary>
    private async Task ProcessRequestAsync(string clientIp, Stream clientStream, byte[] headerBuf, int headerLen, int headerEndPos,
        CancellationTokenSource ctsHandshake, CancellationTokenSource ctsRelay)
    {
        var header = new ReadOnlySpan<byte>(headerBuf, 0, headerEndPos);
        bool isConnect = SpanStartsWithAscii(header, "CONNECT ");

        if (_isAuth && !CredentialsMatch(FindAuthHeaderValue(header)))
        {
            await WriteResponseAsync(clientStream, Response407, ctsHandshake.Token).ConfigureAwait(false);
            return;
        }

        var (host, port) = ExtractTargetFromBytes(header, isConnect);
        if (string.IsNullOrEmpty(host))
        {
            await WriteResponseAsync(clientStream, Response400, ctsHandshake.Token).ConfigureAwait(false);
            return;
        }
        if (port == 0) port = isConnect ? 443 : 80;

        if (!DestinationAllowed(host))
        {
            await WriteResponseAsync(clientStream, Response403, ctsHandshake.Token).ConfigureAwait(false);
            return;
        }

        if (_clientRelayPort.IsLogOn)
        {
            CommonService.CreateRequestLogAndAddQueue(_userRelayGuidId, StaticValues.ipAddress, $"{host}:{port}", clientIp,
                DateTime.Now, StaticValues.userInfoStatic?.AuthTokenName, _clientRelayPort.ProtocolType);
        }

        Stream serverStream;
        try
        {
            serverStream = _egress is not null
                ? await _egress.ConnectAsync(host, port, ctsHandshake.Token).ConfigureAwait(false)
                : _clientRelayPort.UpstreamEnabled
                    ? await ConnectEnvironmentUpstreamAsync(host, port, isConnect, ctsHandshake.Token).ConfigureAwait(false)
                    : await ConnectDirectAsync(host, port, ctsHandshake.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && ctsHandshake.IsCancellationRequested && !ctsRelay.IsCancellationRequested)
        {
            await WriteResponseAsync(clientStream, Response504, ctsRelay.Token).ConfigureAwait(false);
            return;
        }

        await using (serverStream.ConfigureAwait(false))
        {
            if (!isConnect)
            {
                await HandlePlainHttpAsync(clientStream, serverStream, headerBuf, headerLen, headerEndPos, ctsHandshake, ctsRelay)
                    .ConfigureAwait(false);
                return;
            }

            await clientStream.WriteAsync(Response200, ctsHandshake.Token).ConfigureAwait(false);
            // Bytes the client sent right behind the CONNECT head belong to the tunnel.
            if (headerLen > headerEndPos)
                await serverStream.WriteAsync(headerBuf.AsMemory(headerEndPos, headerLen - headerEndPos), ctsRelay.Token).ConfigureAwait(false);

            await Task.WhenAll(
                RelayAsync(clientStream, serverStream, _ulLimiter, ctsRelay, isUpload: true),
                RelayAsync(serverStream, clientStream, _dlLimiter, ctsRelay, isUpload: false)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Compares Basic credentials with the tunnel's. With an upstream separator configured, only the
    /// user name part before the separator is compared.
    /// </summary>
    private bool CredentialsMatch(ReadOnlySpan<byte> encoded)
    {
        if (encoded.IsEmpty) return false;
        byte[] decoded;
        try { decoded = Convert.FromBase64String(Encoding.ASCII.GetString(encoded)); }
        catch (FormatException) { return false; }

        var value = decoded.AsSpan();
        int colon = value.IndexOf((byte)':');
        if (colon < 0) return false;
        var user = value[..colon];
        var pass = value[(colon + 1)..];
        if (_sepBytes is not null)
        {
            int separator = user.IndexOf(_sepBytes);
            if (separator >= 0) user = user[..separator];
        }
        return user.SequenceEqual(_credUser) && pass.SequenceEqual(_credPass);
    }

    /// <summary>
    /// Applies the tunnel's access list to the destination: an allow list admits only listed
    /// addresses and *.domains, a block list refuses them.
    /// </summary>
    private bool DestinationAllowed(string host)
    {
        string id = _userRelayGuidId.ToString();
        bool Listed(string key)
        {
            if (IPAddress.TryParse(host.Trim('[', ']'), out var ip)
                && StaticValues.accessControlListDic.TryGetValue(key, out var networks) && networks.Any(n => n.Contains(ip)))
                return true;
            return StaticValues.accessControlDomainListDic.TryGetValue(key, out var domains)
                   && domains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
        }

        bool hasAllow = StaticValues.accessControlListDic.ContainsKey(id + "-true") || StaticValues.accessControlDomainListDic.ContainsKey(id + "-true");
        if (hasAllow && !Listed(id + "-true")) return false;
        return !Listed(id + "-false");
    }
}

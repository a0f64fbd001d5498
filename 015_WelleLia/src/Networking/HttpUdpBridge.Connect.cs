namespace WelleLia.Networking;

internal sealed partial class HttpUdpBridge
{
    /// <summary>
    /// Opens one datagram stream to the backend. The first open of a bridge is tried three times,
    /// two seconds apart, before the failure is reported.
    /// </summary>
    private async Task<Stream> ConnectAsync(bool retryInitialOpen = false)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await connect(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (retryInitialOpen && attempt < 3 && !token.IsCancellationRequested)
            {
                ProxyDiagnostics.Write($"HTTPS UDP open failed ({ProxyDiagnostics.Error(ex)}); retrying in 2 seconds.");
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
        }
    }
}

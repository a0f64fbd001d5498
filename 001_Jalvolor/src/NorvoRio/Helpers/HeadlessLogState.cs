/*
 * Turns repeated full snapshots of connection state, token status and tunnel lines into
 * change-only log lines by comparing each Update with the values kept from the previous one. The
 * first Update prints a header and OPEN for every tunnel; later calls write ADDED, STATUS or
 * CLOSED by tunnel id. Every line passes through Write, which redacts the token, blanks control
 * characters and adds a local timestamp.
 */
namespace NorvoRio.Helpers;

internal sealed class HeadlessLogState(Action<string> output, string? authToken = null)
{
    private string? lastConnection;
    private string? lastTokenName;
    /// <summary>
    /// The failure line is logged only when the token turns rejected; a later accepted update
    /// resets this, so a new rejection logs again.
    /// </summary>
    private bool authenticationFailed;
    private bool firstSnapshot = true;
    private Dictionary<string, string> previous =
        new(StringComparer.Ordinal);

    public void Update(
        string connection,
        bool invalidToken,
        string? tokenName,
        IReadOnlyDictionary<string, string> tunnels)
    {
        if (firstSnapshot) output("Jalvolor - headless log");
        if (connection != lastConnection)
        {
            Write("Connection: " + connection);
            lastConnection = connection;
        }
        if (invalidToken && !authenticationFailed)
            Write("Authentication failed: AuthToken was rejected.");
        authenticationFailed = invalidToken;
        if (!string.IsNullOrWhiteSpace(tokenName) && tokenName != lastTokenName)
        {
            Write("AuthTokenName: " + tokenName);
            lastTokenName = tokenName;
        }
        foreach (var (id, line) in tunnels)
        {
            if (!previous.TryGetValue(id, out var old))
                Write((firstSnapshot ? "OPEN" : "ADDED") + " " + line);
            else if (line != old)
                Write("STATUS " + line);
        }
        foreach (var (id, line) in previous)
            if (!tunnels.ContainsKey(id)) Write("CLOSED " + line);
        // A copy is kept, so later changes to the caller's dictionary do not affect the next
        // comparison.
        previous = new Dictionary<string, string>(tunnels, StringComparer.Ordinal);
        firstSnapshot = false;
    }

    /// <summary>
    /// Writes a single event line, timestamped and redacted like every other line.
    /// </summary>
    public void Event(string message) => Write(message);

    private void Write(string message)
    {
        if (!string.IsNullOrEmpty(authToken))
            message = message.Replace(authToken, "[redacted]", StringComparison.Ordinal);
        // Control characters become spaces, so each event stays on one line.
        message = new string(message.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        output($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");
    }
}

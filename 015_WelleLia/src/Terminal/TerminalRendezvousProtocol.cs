using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalvolor.ProtocolV3;

namespace WelleLia.Terminal;

/// <summary>
/// The terminal's rendezvous rules: each side dials the node and sends a preface line naming its
/// role ('D' device, 'C' client) and the session; tickets and open commands are HMAC-SHA256 under
/// the device's ticket secret.
/// </summary>
public static class TerminalRendezvousProtocol
{
    public static byte[] CreatePreface(char role, string sessionId) => Encoding.ASCII.GetBytes($"{role}{sessionId}\n");

    public static string CreateTicket(byte[] secret, string sessionId) => Sign(secret, "ticket:" + sessionId);

    public static bool VerifyTicket(byte[] secret, string sessionId, string ticket) => FixedEquals(CreateTicket(secret, sessionId), ticket);

    public static TerminalOpenCommand? ParseOpenCommand(string body)
    {
        try { return JsonSerializer.Deserialize<TerminalOpenCommand>(body, V3Protocol.JsonOptions); }
        catch (JsonException) { return null; }
    }

    public static string SignOpenCommand(byte[] secret, string sessionId, string[] keys) => Sign(secret, "open:" + sessionId + ":" + string.Join(",", keys));

    public static bool VerifyOpenCommand(byte[] secret, TerminalOpenCommand command)
        => command.K is not null && command.S is not null && FixedEquals(SignOpenCommand(secret, command.S, command.K), command.M);

    private static string Sign(byte[] secret, string text) => Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text)));

    private static bool FixedEquals(string expected, string? actual)
        => actual is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(actual));
}

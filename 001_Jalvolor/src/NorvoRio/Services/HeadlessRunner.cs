using System.Runtime.InteropServices;
using CrossPlatformService;
using NorvoRio.Helpers;
using WelleLia;
using WelleLia.Models;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace NorvoRio.Services;

/// <summary>
/// --no-service: runs the client with no prompt and no dashboard, writing one log line per change
/// until Ctrl+C or SIGTERM. One process per token: a second run with the same token is refused.
/// </summary>
public static class HeadlessRunner
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>Exit codes: 0 after a clean stop, 1 when the token is already in use, 2 for bad options or no token.</summary>
    public static Task<int> RunAsync(string[] args) => RunAsync(args, new VpnFileTransferBackend());

    internal static async Task<int> RunAsync(string[] args, IFileTransferBackend? files)
    {
        string? token;
        bool interactive = !Console.IsInputRedirected;
        try
        {
            var arguments = CliArguments.Parse(args);
            token = ReadToken(arguments);
            var fileDrop = ClientOptions.Apply(arguments, interactive);
            // Nobody is asked when offers are refused or taken without asking.
            interactive &= fileDrop.Mode == FileDropChoice.Ask;
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        catch (IOException e)
        {
            Console.Error.WriteLine("The token file could not be read: " + e.Message);
            return 2;
        }

        if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
        {
            Console.Error.WriteLine("No valid auth token: pass --authtoken TOKEN or --authtoken-file PATH.");
            return 2;
        }
        if (!InstanceLock.TryHold(token))
        {
            Console.Error.WriteLine("Another jalvolor process is already running with this token.");
            return 1;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Cancel();
        });

        var board = files == null ? null : new FileTransferBoard(files);
        if (board != null && interactive)
        {
            _ = Task.Run(() => ReadKeys(board, stop.Token));
        }
        await RunClientAsync(token, Console.WriteLine, board, interactive, stop.Token);
        return 0;
    }

    /// <summary>Starts the client and logs its state until cancelled, then stops it.</summary>
    internal static async Task RunClientAsync(string token, Action<string> output, FileTransferBoard? board,
        bool canAnswer, CancellationToken cancellation)
    {
        var log = new HeadlessLogState(output, token);
        StaticValues.IsAdmin = CrossPlatformElevation.IsElevated();
        var client = new JalvolorClient();
        client.StartJalvolor(token);
        try
        {
            while (true)
            {
                log.Update(JalvolorClient.ConnectionStatus.ToString(), SocketClient.Refusal != null,
                    StaticValues.userInfoStatic?.AuthTokenName, Tunnels());
                if (board != null)
                {
                    foreach (var line in board.Poll(canAnswer)) log.Event(line);
                }
                await Task.Delay(PollInterval, cancellation);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            client.StopJalvolor();
            log.Event("Stopped.");
        }
    }

    /// <summary>--authtoken, else the first line of --authtoken-file, else the saved token.</summary>
    internal static string? ReadToken(IReadOnlyDictionary<string, string> arguments)
    {
        if (arguments.TryGetValue("--authtoken", out var token))
        {
            return token.Trim();
        }
        if (arguments.TryGetValue("--authtoken-file", out var path))
        {
            return File.ReadLines(path).FirstOrDefault()?.Trim();
        }
        try
        {
            return ApplicationSettings.Default.AuthToken;
        }
        catch (System.Configuration.ConfigurationErrorsException)
        {
            return null;
        }
    }

    /// <summary>One line per tunnel, keyed by its id, as the log and the dashboard show it.</summary>
    internal static Dictionary<string, string> Tunnels()
    {
        var tunnels = StaticValues.sessionStatus?.UserTunnel;
        if (tunnels == null) return new Dictionary<string, string>();
        return tunnels.ToArray().ToDictionary(t => t.Key.ToString(), t => Describe(t.Value));
    }

    internal static string Describe(ClientRelayPort tunnel)
    {
        // A tunnel without a domain is reached at the relay server's address.
        string address = !string.IsNullOrEmpty(tunnel.ServerDomain) && tunnel.ProtocolType?.ToLowerInvariant() is "http" or "https"
            ? "https://" + tunnel.ServerDomain
            : $"{(string.IsNullOrEmpty(tunnel.ServerDomain) ? tunnel.ServerIp : tunnel.ServerDomain)}:{tunnel.ServerPort}";
        return $"{tunnel.ProtocolType} {address} -> {tunnel.LocalIp}:{tunnel.Port} {tunnel.TunnelStatus}";
    }

    private static void ReadKeys(FileTransferBoard board, CancellationToken cancellation)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                board.HandleKey(Console.ReadKey(true));
            }
        }
        catch (InvalidOperationException)
        {
            // No console to read keys from.
        }
    }
}

namespace NorvoRio.Services;

/// <summary>Prints the command line help.</summary>
public static class CliHelp
{
    private const string Text = """
        Usage: jalvolor [authtoken TOKEN] [options]
               jalvolor ssh DEVICE [--key KEY] [--stdio] [-- command]

        Token:
          authtoken TOKEN, --authtoken TOKEN   Connect with this auth token; a 6-digit PIN is exchanged for one.
          --authtoken-file PATH                Read the token from a file (with --no-service).
          --ephemeral-token                    Use the token for this run only; never save it.
          F12 while running                    Forget the saved token and quit.

        Running:
          --no-service                         Run headless: no prompts, no dashboard, plain log lines.
          --install-service                    Install and start jalvolor as a service (F7 while running).
          --uninstall-service                  Remove the service of this token.
          --iamservice                         Run as the service host (the installed service uses it).

        Network:
          --network                            Show each network interface and its public IP.
          --net NAME --ip ADDRESS              Send all traffic through this interface and address.
          --proxy URL                          Connect through an http, https, socks5 or socks5h proxy.
          --proxy-user USER:PASSWORD           Credentials for --proxy.
          --http-transport auto|https|raw      How the tunnels reach the server.
          --http-transport-url URL             HTTPS transport gateway; {host} stands for the server name.

        Files between devices:
          --file-drop ask|auto|off             Ask before taking a file (default), take it, or refuse it.
          --file-drop-dir PATH                 Folder for received files.

        Device terminal:
          --terminal enable|disable|status     Let this device be reached with jalvolor ssh.
          --terminal-user USER                 Account the shells run as.
          --pairing-key KEY                    Pairing key for --terminal enable.

        Other:
          --debug                              Write diagnostics.
          --version                            Print the version.
          -h, --help                           Print this help.
        """;

    /// <summary>True when the command line asks for help, which has then been printed.</summary>
    public static bool HandleHelp(string[] args)
    {
        if (!args.Any(arg => arg is "-h" or "-?" or "/?" || arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
                             || (args.Length == 1 && arg.Equals("help", StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }
        Console.WriteLine(Text);
        return true;
    }
}

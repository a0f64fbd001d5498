/*
 * The console client's entry point. It first hands control to the helper, ssh, help, version,
 * network and headless paths. Otherwise it resolves a 33-character auth token from arguments,
 * saved settings, a six-digit PIN exchange or a prompt. With that token it runs the terminal
 * command, the service installer, service-host mode or the interactive client. The interactive
 * client is held to one instance per token by a named mutex, and the main thread blocks on
 * quitEvent. The ephemeralToken flag, set once from the arguments, decides whether every later
 * SaveToken call writes settings to disk.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CrossPlatformService;
using CrossPlatformService.Auto;
using System.Linq;
using Spectre.Console;
using NorvoRio;
using NorvoRio.Services;
using WelleLia;
using WelleLia.Services;
using WelleLia.Terminal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WelleLia.StaticContent;
using NorvoRio.Helpers;

internal static class Program
{
    /// <summary>
    /// Set once in Main from --ephemeral-token; when true, SaveToken leaves the settings file
    /// untouched.
    /// </summary>
    private static bool ephemeralToken;

    private static async Task<int> Main(string[] args)
    {
        // A session's command or transfer tool, started again as the user by the device terminal.
        if (DeviceTerminalHelper.TryRun(args, out int helperExitCode))
        {
            return helperExitCode;
        }
        if (args.Length > 0 && args[0].Equals("ssh", StringComparison.OrdinalIgnoreCase))
        {
            return await DeviceSshCommand.RunAsync(args[1..]);
        }
        ephemeralToken = args.Contains("--ephemeral-token", StringComparer.OrdinalIgnoreCase);
        // The settings file lives under the local application data folder, which a fresh Linux
        // account may not have yet; its path is fixed when the settings are first read.
        _ = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        if (CliHelp.HandleHelp(args))
        {
            return 0;
        }
        var argsList = args.ToList();

        //arguments
        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("authtoken", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--"))
            {
                string value = "";
                i++;
                while (i < args.Length && !args[i].StartsWith("--"))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        value += " ";
                    }
                    value += args[i];
                    i++;
                }
                // Steps back one place so that the loop's own increment lands on the "--" flag
                // that stopped the inner scan.
                i--;
                arguments[arg] = value.Trim();
            }
        }

        if (arguments.TryGetValue("--version", out _))
        {
            Console.WriteLine(StaticValues.version);
            return 0;
        }

        string net = string.Empty, ip = string.Empty;
        // Both flags must be present with non-blank values; either one alone is ignored.
        if (arguments.TryGetValue("--net", out net) &&
            arguments.TryGetValue("--ip", out ip))
        {
            if (!string.IsNullOrWhiteSpace(net) && !string.IsNullOrWhiteSpace(ip))
            {
                var ipError = CommonService.SetGlobalIp(net, ip);
                if (!string.IsNullOrEmpty(ipError))
                {
                    AnsiConsole.MarkupLine($"[red]{Markup.Escape(ipError)}[/]");
                    return 1;
                }
            }
        }
        // Headless mode: only on the explicit `--no-service` flag.
        if (HeadlessOptions.IsRequested(args))
        {
            return await HeadlessRunner.RunAsync(args);
        }

        AnsiConsole.MarkupLine("[bold blue]Welcome to Jalvolor[/]");
        AnsiConsole.WriteLine();
        try
        {
            // Invalid option values are reported as an ArgumentException and end the process with
            // exit code 2, unlike the code 1 used for other failures.
            ClientOptions.Apply(CliArguments.Parse(args), true);
        }
        catch (ArgumentException ex)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
            return 2;
        }
        if (arguments.TryGetValue("--network", out _))
        {
            NetworkCheckService.CheckNetwork();
            Console.WriteLine("If you want to connect using a specific internet provider, you need to specify the parameters --net followed by the network name and --ip followed by the IP address. For example: --net NetworkName --ip 192.168.1.1\r\nIf you wish to use a different internet connection for a specific tunnel, please update the tunnel settings with the appropriate --net and --ip details.");
            Console.WriteLine(new string('-', 50));
            await Task.Delay(5000);
            return 0;
        }

        string token = String.Empty;
        // When neither the "authtoken" keyword nor the --authtoken flag is given, TryGetValue
        // leaves token null. The saved setting is then used only if it is exactly 33 characters;
        // otherwise the user is prompted.
        if (!arguments.TryGetValue("authtoken", out token!) && !arguments.TryGetValue("--authtoken", out token))
        {
            try
            {
                if (!String.IsNullOrEmpty(ApplicationSettings.Default.AuthToken) && ApplicationSettings.Default.AuthToken.Count() == 33)
                {
                    token = ApplicationSettings.Default.AuthToken;
                }
                else token = AskToken();
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // delete corrupted config
                try
                {
                    // A settings file that cannot be read is deleted and the settings are
                    // reloaded. token stays null, so the prompt loop below asks for it.
                    if (ex.Filename is not null && System.IO.File.Exists(ex.Filename))
                    {
                        System.IO.File.Delete(ex.Filename);
                    }
                    ApplicationSettings.Default.Reset();
                    ApplicationSettings.Default.Reload();
                }
                catch
                {
                    // ignored
                }
            }
            catch
            {
                // ignored
            }
        }
        // A six-character numeric value is taken as a PIN and swapped for a token. If the exchange
        // fails it yields null, which the loop below rejects.
        if (!string.IsNullOrWhiteSpace(token) && token.Length == 6 && int.TryParse(token, out int pin))
        {
            token = GetTokenWithPin(pin);
        }
        // Keeps prompting until the value is 33 characters, or ends when no prompt can be shown.
        // Each prompt also stores the entered value in settings.
        while (string.IsNullOrWhiteSpace(token) || !(token.Length == 33))
        {
            AnsiConsole.MarkupLine("[red]Wrong Token![/] [blue] Go ==> https://jalvolor.com[/]");
            if (!AnsiConsole.Profile.Capabilities.Interactive)
            {
                return 1;
            }
            token = AskToken();
        }
        token = token.Trim();
        // The terminal command runs first. The named-mutex probe only records whether a mutex for
        // this token already exists, so the handle is released at once.
        if (arguments.TryGetValue("--terminal", out var terminalAction))
        {
            int terminalExitCode = await DeviceTerminalCommand.RunAsync(terminalAction, token, arguments);
            bool runningHere = Mutex.TryOpenExisting(token, out var running);
            running?.Dispose();
            // A device just enabled goes on to run the client, which serves the terminal.
            if (terminalExitCode != 0 || !DeviceTerminalCommand.IsEnable(terminalAction)
                || !await DeviceTerminalCommand.ShouldKeepRunningAsync(token, runningHere))
            {
                return terminalExitCode;
            }
            // The terminal options are removed before the client continues, so the service and
            // worker paths below do not see them.
            DeviceTerminalCommand.RemoveOptions(arguments, argsList);
        }
        try
        {
            // A true result means a service action handled the run. Any exception is swallowed and
            // the interactive client starts instead.
            if (await AutoServiceHelper.Service(arguments, argsList, token))
            {
                return 0;
            }
        }
        catch { }

        // Reads the console property so the console instance exists before DebugConsoleOutput is
        // set up.
        _ = AnsiConsole.Console;
        using var consoleOutput = new DebugConsoleOutput();

        try
        {
            if (arguments.TryGetValue("--iamservice", out _))
            {
                // Service-host mode. The host name uses the first nine characters of the token;
                // the prompt loop above guarantees 33, so the slice cannot fail.
                return await AutoServiceRunner.RunAsync("Jalvolor_" + token[..9], "Jalvolor Service",
                    hostBuilder => hostBuilder.ConfigureServices((context, services) =>
                    {
                        services.AddSingleton(new WorkerArguments(argsList.ToArray()));
                        services.AddHostedService<Worker>();
                    }), CancellationToken.None);
            }
            var cts = new CancellationTokenSource();
            // Ctrl+C is cancelled as a signal and handled here. It releases quitEvent, stops the
            // console writer and exits with code 0.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quitEvent.Set();
                cts.Cancel();
                Environment.Exit(0);
            };
            async Task ConsoleOutput()
            {
                await new ConsoleWriter().WriteAsync(cts.Token);
            }

            //TOKEN CONTROL
            StaticValues.IsAdmin = CrossPlatformElevation.IsElevated();
            // Saves the token as the default for the next run, unless --ephemeral-token was given.
            if (!String.IsNullOrWhiteSpace(token) && token.Length == 33)
            {
                try
                {
                    ApplicationSettings.Default.AuthToken = token.Trim();
                    SaveToken();
                }
                catch { }
            }
            var jalvolorClient = new JalvolorClient();

            //TOKEN CONTROL
            try
            {
                // The mutex name is the token with invalid path characters replaced by '_'. The
                // mutex is kept in tokenMutex so it stays held for the life of the process.
                var filenameToken = token;
                var invalidChars = System.IO.Path.GetInvalidPathChars();
                foreach (var ch in invalidChars)
                {
                    filenameToken = filenameToken.Replace(ch, '_');
                }

                Mutex mutex = tokenMutex = new Mutex(false, filenameToken);
                // A zero timeout makes this a non-blocking test. If another process holds the
                // token, a message is shown and the client is not started, but the key loop and
                // the wait below still run.
                if (!mutex.WaitOne(0, true))
                {
                    AnsiConsole.MarkupLine(("[red]This token is used in another jalvolor application![/]"));
                    Console.ReadKey();
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(token) || !(token.Length == 33))
                    {
                        AnsiConsole.MarkupLine(("[red]Wrong Token![/]"));
                        // Clears the stored token so the next start prompts again.
                        ApplicationSettings.Default.AuthToken = null;
                        SaveToken();
                        Console.ReadKey();
                    }
                    else
                    {
                        jalvolorClient.StartJalvolor(token);
                        _ = Task.Run(ConsoleOutput, cts.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteException(ex);
                return 1;
            }

            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                Environment.Exit(0);
            };
            // Background key loop. The console writer gets each key first. F12 forgets the saved
            // token and exits. F7 installs the client as a service, appending --authtoken and the
            // token to argsList if neither form is already there, so the service starts with the
            // same token. A failing ReadKey, such as with redirected input, ends the loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        ConsoleKeyInfo keyInfo = Console.ReadKey(true);
                        // Keys the file board takes (answers, sending) go no further.
                        if (ConsoleWriter.HandleKey(keyInfo))
                        {
                            continue;
                        }

                        if (keyInfo.Key == ConsoleKey.F12)
                        {
                            ApplicationSettings.Default.AuthToken = null;
                            SaveToken();
                            Environment.Exit(0);
                        }
                        if (keyInfo.Key == ConsoleKey.F7)
                        {
                            try
                            {
                                arguments["--install-service"] = string.Empty;
                                if (!argsList.Contains("--authtoken", StringComparer.OrdinalIgnoreCase) && !argsList.Contains("authtoken", StringComparer.OrdinalIgnoreCase))
                                {
                                    argsList.Add("--authtoken");
                                    argsList.Add(token);
                                }
                                if (await AutoServiceHelper.Service(arguments, argsList, token))
                                {
                                    Environment.Exit(0);
                                }
                            }
                            catch { }
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            });

            // The main thread waits here until the Ctrl+C handler sets quitEvent.
            quitEvent.WaitOne();
            return 0;
        }
        finally { }
    }
    /// <summary>
    /// Exchanges a PIN for a token through a blocking HTTP GET. The JALVOLOR_WEB_URL variable
    /// overrides the base address, and a trailing '/' is trimmed so the path joins with a single
    /// slash. Only a 33-character response body is accepted. Any error or non-success status
    /// returns null.
    /// </summary>
    private static string GetTokenWithPin(int pin)
    {
        string? tokenWithPin = null;
        using var httpClient = new HttpClient();
        try
        {
            // JALVOLOR_WEB_URL points the exchange at another web API, as it does the device API.
            var webUrl = (Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL") ?? "https://jalvolor.com").TrimEnd('/');
            var response = httpClient.GetAsync($"{webUrl}/commonapi/bx88sR0h02/{pin}").GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                var token = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!String.IsNullOrWhiteSpace(token) && token.Length == 33)
                {
                    tokenWithPin = token;
                }
            }
        }
        catch
        {
            // ignored
        }

        return tokenWithPin;
    }
    /// <summary>
    /// Prompts for a token or a six-digit PIN and exchanges a PIN through GetTokenWithPin. The
    /// result is stored in settings and saved, even when it is null or the wrong length. If that
    /// step throws, the prompt is shown once more and the value is stored without being saved. The
    /// caller's loop checks the returned value.
    /// </summary>
    private static string AskToken()
    {
        string? token = String.Empty;
        try
        {
            try
            {
                token = AnsiConsole.Prompt(new TextPrompt<string>("Please Enter AuthToken or PIN").PromptStyle("red"));
                if (!String.IsNullOrWhiteSpace(token) && token.Length == 6 && int.TryParse(token, out int pin))
                {
                    token = GetTokenWithPin(pin);
                }
                ApplicationSettings.Default.AuthToken = token;
                SaveToken();

            }
            catch
            {
                ApplicationSettings.Default.AuthToken = null;
                token = AnsiConsole.Prompt(new TextPrompt<string>("Please Enter AuthToken or PIN").PromptStyle("red"));
                ApplicationSettings.Default.AuthToken = token;
            }
        }
        catch
        {
            // ignored
        }
        return token;
    }

    /// <summary>
    /// Persists the settings. Write errors are swallowed, so a failed save only means the token is
    /// asked for again on the next start.
    /// </summary>
    public static void SaveToken()
    {
        // --ephemeral-token: keep the token in memory for this process only.
        if (ephemeralToken) return;
        try
        {
            ApplicationSettings.Default.Save();
        }
        catch
        {
            // ignored
        }
    }
    /// <summary>
    /// Released only by the Ctrl+C handler; Main blocks on it to keep the interactive client
    /// running.
    /// </summary>
    private static ManualResetEvent quitEvent = new ManualResetEvent(false);
    private static Mutex? tokenMutex;
}

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorvoRio.Helpers;

namespace NorvoRio.Services;

/// <summary>The service's work: runs the client with the service's token and logs its state.</summary>
public sealed class Worker(WorkerArguments workerArguments, ILogger<Worker> logger, IHostApplicationLifetime lifetime)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? token;
        try
        {
            var arguments = CliArguments.Parse(workerArguments.Args);
            token = HeadlessRunner.ReadToken(arguments);
            ClientOptions.Apply(arguments, false);
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            logger.LogError("{Message}", e.Message);
            lifetime.StopApplication();
            return;
        }
        if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
        {
            logger.LogError("No valid auth token: the service needs --authtoken TOKEN.");
            lifetime.StopApplication();
            return;
        }
        if (!InstanceLock.TryHold(token))
        {
            logger.LogError("Another jalvolor process is already running with this token.");
            lifetime.StopApplication();
            return;
        }
        await HeadlessRunner.RunClientAsync(token, line => logger.LogInformation("{Line}", line), null, false, stoppingToken);
    }
}

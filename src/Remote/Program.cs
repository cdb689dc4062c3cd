/*
 * Starts the remote agent: it loads its settings and asks on the console for a backend token if
 * none is stored. Then, every 30 seconds until Ctrl+C, it sends a heartbeat, fetches the
 * configuration while the backend answers, restarts the checks when their list changed and flushes
 * cached results.
 */
using Microsoft.Extensions.Logging;
using Remote;

const int HeartbeatIntervalSeconds = 30;

using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));

var configService = new ConfigService();
configService.LoadConfig();

var tokenStore = new TokenStore(configService);
await tokenStore.SetTokenAsync(() =>
{
    Console.Write("Backend token: ");
    return Task.FromResult(Console.ReadLine() ?? "");
});

var backendClient = new HttpClient { BaseAddress = new Uri(configService.Config.BackendAddress) };
var httpSender = new AuthenticatedHttpSender(backendClient, tokenStore, loggerFactory.CreateLogger<AuthenticatedHttpSender>());
var transportService = new TransportService(httpSender, loggerFactory.CreateLogger<TransportService>());
var dispatchService = new DispatchService(transportService, new HttpClient());

using var exit = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    // Keeps the process alive so the loop can end and stop the checks.
    eventArgs.Cancel = true;
    exit.Cancel();
};

RemoteConfiguration? configuration = null;
while (!exit.IsCancellationRequested)
{
    var answered = await transportService.Heartbeat() != null;
    // Errors are posted only while the last heartbeat got an answer.
    transportService.TransmitErrors = answered;

    if (answered && await transportService.RequestConfiguration() is { } newConfiguration &&
        (configuration == null || !newConfiguration.Checks.SequenceEqual(configuration.Checks)))
    {
        configuration = newConfiguration;
        dispatchService.OnConfigurationChange(configuration);
    }

    await transportService.FlushResultCache();
    await Task.Delay(TimeSpan.FromSeconds(HeartbeatIntervalSeconds), exit.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
}

dispatchService.Stop();

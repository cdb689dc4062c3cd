/*
 * Runs every check of a configuration as its own background loop: each loop dispatches its check
 * by type, hands the values to the transport service and then waits the check's interval. A
 * configuration change cancels the token all running loops share and starts new loops under a
 * fresh token source, so the old loops end at their next wait or loop test.
 */
using Backend.Shared;
using Remote.Dispatchers;

namespace Remote;

/// <summary>
/// Runs each check of the configuration on its interval and reports its values and errors.
/// </summary>
/// <param name="httpClient">The client for the Http checks.</param>
public class DispatchService(ITransportService transportService, HttpClient httpClient) : IDispatchService
{
    private CancellationTokenSource cancellation = new();

    public void OnConfigurationChange(RemoteConfiguration configuration)
    {
        // Cancels the previous loops before the field is replaced; without this they would keep
        // reporting under the old checks.
        Stop();
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        foreach (var check in configuration.Checks)
            _ = Task.Run(() => RunCheckLoop(check, token));
    }

    public void Stop() => cancellation.Cancel();

    private async Task RunCheckLoop(RemoteCheck check, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await transportService.ReportResult(check.Id, await Dispatch(check));
            }
            catch (DispatchProblemException ex)
            {
                // A DispatchProblemException is reported by its message alone, while any other
                // exception is reported whole.
                transportService.ReportError(ex.Message, check.Id);
            }
            catch (Exception ex)
            {
                transportService.ReportError(ex, check.Id);
            }

            // SuppressThrowing makes a cancelled wait return normally, so the loop ends through
            // its while test instead of faulting a task nobody awaits.
            await Task.Delay(check.Interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private Task<Dictionary<int, string>> Dispatch(RemoteCheck check) => check.CheckType switch
    {
        CheckType.CPU => CpuDispatcher.DispatchCpuCheck(),
        CheckType.Memory => MemoryDispatcher.DispatchMemoryCheck(),
        CheckType.Disk => Task.FromResult(DiskDispatcher.DispatchDiskCheck(check.DriveName!)),
        CheckType.Process => Task.FromResult(ProcessDispatcher.DispatchProcessCheck(check.Regex)),
        CheckType.Http => HttpDispatcher.DispatchHttpCheck(httpClient, check.Url!),
        CheckType.Folder => Task.FromResult(FolderDispatcher.DispatchFolderCheck(check.Path!, check.Regex)),
        CheckType.File => FileDispatcher.DispatchFileCheck(check.Path!),
        _ => throw new ArgumentOutOfRangeException(nameof(check), check.CheckType, "Unknown check type")
    };
}

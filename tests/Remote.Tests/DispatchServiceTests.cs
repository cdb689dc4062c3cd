/*
 * Tests that DispatchService reports each configured check under its own ID and that a new
 * configuration replaces the old loops, using a transport that records every report in a queue.
 */
using System.Collections.Concurrent;
using Backend.Shared;

namespace Remote.Tests;

public class DispatchServiceTests
{
    /// <summary>
    /// Records a result's channel 0 value, or an error's message or exception text, together with
    /// the check ID.
    /// </summary>
    private class RecordingTransport : ITransportService
    {
        public ConcurrentQueue<(int? CheckId, string Report)> Reports { get; } = new();
        public bool TransmitErrors { get; set; }

        public Task ReportResult(int checkId, Dictionary<int, string> channelValues)
        {
            Reports.Enqueue((checkId, channelValues[0]));
            return Task.CompletedTask;
        }

        public void ReportError(string message, int? checkId = null, bool critical = false) => Reports.Enqueue((checkId, message));
        public void ReportError(Exception exception, int? checkId = null, bool critical = false) => Reports.Enqueue((checkId, exception.ToString()));
        public Task FlushResultCache() => Task.CompletedTask;
        public Task<int?> Heartbeat() => throw new NotSupportedException();
        public Task<RemoteConfiguration?> RequestConfiguration() => throw new NotSupportedException();
    }

    [Fact]
    public async Task ChecksReportUnderTheirIdUntilTheConfigurationChanges()
    {
        var transport = new RecordingTransport();
        var dispatchService = new DispatchService(transport, new HttpClient());
        var interval = TimeSpan.FromMilliseconds(50);
        var file = Path.GetTempFileName();
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        dispatchService.OnConfigurationChange(new([new(1, CheckType.File, interval, Path: file), new(2, CheckType.File, interval, Path: missing)]));
        // Polls up to 100 times, 50 ms apart, until both checks have reported at least once.
        for (var i = 0; i < 100 && transport.Reports.Select(report => report.CheckId).Distinct().Count() < 2; i++)
            await Task.Delay(50);

        Assert.Contains((1, "1"), transport.Reports);
        // The check on the missing file reports the DispatchProblemException message, not the
        // whole exception.
        Assert.Contains((2, $"Couldn't find file '{missing}'"), transport.Reports);

        dispatchService.OnConfigurationChange(new([new(3, CheckType.File, interval, Path: file)]));
        // Gives the loops of the first configuration time to see their cancellation before the
        // queue is cleared, so that afterwards only check 3 should report.
        await Task.Delay(100);
        transport.Reports.Clear();
        await Task.Delay(300);
        dispatchService.Stop();

        Assert.NotEmpty(transport.Reports);
        Assert.All(transport.Reports, report => Assert.Equal((3, "1"), report));
    }
}

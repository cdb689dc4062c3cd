/*
 * Sends authenticated requests to the server through AuthenticatedHttpSender: a heartbeat that
 * returns the server's version code, a configuration request, batched check results and error
 * reports. Results are queued in a locked in-memory list and flushed after each report; a failed
 * flush puts the batch back at the front, so it goes out with the next attempt. Errors are logged
 * locally and, unless TransmitErrors is false, posted in the background with an unbounded retry
 * policy. Request failures in the heartbeat, configuration and flush methods are reported through
 * ReportError, so they can also lead to background error posts.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;

namespace Remote;

public class TransportService : ITransportService
{
    private readonly AuthenticatedHttpSender httpSender;
    private readonly ILogger<TransportService> logger;

    /// <summary>
    /// Results not yet delivered; every access is under lock on this list because ReportResult and
    /// FlushResultCache can run concurrently.
    /// </summary>
    private readonly List<CheckResultDto> resultCache = [];

    /// <summary>
    /// If set to true, errors will be sent to the server.
    /// Used to prevent error spam when server is down.
    /// </summary>
    public bool TransmitErrors { get; set; } = true;

    public TransportService(AuthenticatedHttpSender httpSender, ILogger<TransportService> logger)
    {
        this.httpSender = httpSender;
        this.logger = logger;
    }

    public async Task<int?> Heartbeat()
    {
        var os = RuntimeInformation.OSDescription;
        var now = DateTimeOffset.Now;

        logger.LogInformation("Sending heartbeat: OS={OS}, Time={Time}", os, now);

        string[]? disks = null;

        try
        {
            // Lists fixed drives but leaves out paths under /snap/, /stat/ and /sys/; if
            // enumeration throws, the heartbeat still goes out with Disks left null.
            disks = DriveInfo.GetDrives()
                             .Where(d => d.DriveType == DriveType.Fixed)
                             .Where(d => !d.Name.StartsWith(@"/snap/") &&
                                    !d.Name.StartsWith(@"/stat/") &&
                                    !d.Name.StartsWith(@"/sys/"))
                             .Select(d => d.Name)
                             .ToArray();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get drives for heartbeat");
        }

        // The request is passed as a factory because an HttpRequestMessage can only be sent once,
        // so the sender can build a fresh one whenever it sends.
        var response = await httpSender.SendAuthenticatedAsync(() => new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri("heartbeat", UriKind.Relative),
                Content = JsonContent.Create(
                    new AuthenticatedHttpSender.HeartbeatDto
                    {
                        CodeVersion = 1,
                        SemVer = "1.3.12",
                        OSDescription = os,
                        ServerTime = now,
                        Disks = disks
                    },
                    HttpClientJsonSerializerContext.Default.HeartbeatDto)
            }
        );
        // A null response is treated as a failed send and reported as critical.
        if (response == null)
        {
            ReportError("Couldn't send heartbeat", critical: true);
            return null;
        }
        var text = await response.Content.ReadAsStringAsync();
        // The server must answer with a success status and a body that is a plain integer version
        // code; anything else yields null.
        if (!response.IsSuccessStatusCode || !int.TryParse(text, out var serverVersionCode))
        {
            ReportError($"Couldn't read version from response. Server response: {text}", critical: true);
            return null;
        }
        return serverVersionCode;
    }

    public async Task<RemoteConfiguration?> RequestConfiguration()
    {
        var response = await httpSender.SendAuthenticatedAsync(
            () => new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri("config", UriKind.Relative)
            }
        );
        if (response == null)
        {
            ReportError("Couldn't request configuration", critical: true);
            return null;
        }
        var text = await response.Content.ReadAsStringAsync();
        // Both a non-success status and a body that does not deserialize into RemoteConfiguration
        // are reported and return null.
        if (!response.IsSuccessStatusCode || !text.TryDeserialize<RemoteConfiguration>(out var configuration, HttpClientJsonSerializerContext.Default.RemoteConfiguration))
        {
            ReportError($"Failed to deserialize remote configuration. Server response: {text}", critical: true);
            return null;
        }
        return configuration;
    }

    public async Task ReportResult(int checkId, Dictionary<int, string> channelValues)
    {
        // Each result is stamped with the local time when it is queued, not when it is delivered.
        lock (resultCache)
            resultCache.Add(new(checkId, DateTimeOffset.Now, channelValues));

        await FlushResultCache();
    }

    public async Task FlushResultCache()
    {
        List<CheckResultDto> toSend;
        // Takes a snapshot and clears the list inside the lock, so results added during the HTTP
        // call go into the emptied list instead of being lost or sent twice.
        lock (resultCache)
        {
            if (resultCache.Count == 0)
                return;

            toSend = new List<CheckResultDto>(resultCache);
            resultCache.Clear();
        }

        var response = await httpSender.SendAuthenticatedAsync(() => new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = new Uri("results", UriKind.Relative),
            Content = JsonContent.Create(toSend, HttpClientJsonSerializerContext.Default.ListCheckResultDto)
        });
        if (response == null || !response.IsSuccessStatusCode)
        {
            lock (resultCache)
            {
                // The failed batch goes back at index 0, ahead of anything queued meanwhile, so
                // the original order is kept for the next flush.
                resultCache.InsertRange(0, toSend);
            }

            ReportError("Couldn't flush result cache", critical: false);
        }
    }

    public record CheckResultDto(int CheckId, DateTimeOffset Recorded, Dictionary<int, string> ChannelValues);
    public record CheckErrorDto(string Message);

    public void ReportError(Exception exception, int? checkId = null, bool critical = false)
    {
        // Logged at Error level whether or not critical is set; the full exception text is what
        // gets sent to the server.
        logger.LogError(exception, "{CheckId}", checkId.HasValue ? $"Check ID {checkId}: " : "");

        SendErrorInner($"Internal exception: {exception}", checkId);
    }

    public void ReportError(string message, int? checkId = null, bool critical = false)
    {
        // Critical messages are logged at Critical level and others at Error; both are forwarded
        // to the server in the same way.
        logger.Log(critical ? LogLevel.Critical : LogLevel.Error, "{CheckId}{Message}", checkId.HasValue ? $"Check ID {checkId}: " : "", message);

        SendErrorInner(message, checkId);
    }

    private void SendErrorInner(string message, int? checkId = null)
    {
        // Local logging has already happened by this point; only the network report is skipped.
        if (TransmitErrors == false)
            return;

        // Fire-and-forget, so callers never wait on, or see failures from, the error post.
        _ = Task.Run(async () =>
        {
            // Transient HTTP failures are retried forever: after 3 s, 10 s and 1 min, then with
            // HandleEndlessRetry's growing delay; the error goes to "error/{checkId}" when a check
            // ID is given.
            var result = await httpSender.SendAuthenticatedAsync(
                () => new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = checkId == null ? new Uri("error", UriKind.Relative) : new Uri($"error/{checkId}", UriKind.Relative),
                    Content = JsonContent.Create(new CheckErrorDto(message), HttpClientJsonSerializerContext.Default.CheckErrorDto)
                },
                HttpPolicyExtensions
                    .HandleTransientHttpError()
                    .WaitAndRetryForeverAsync(retryAttempt => retryAttempt switch
                    {
                        1 => TimeSpan.FromSeconds(3),
                        2 => TimeSpan.FromSeconds(10),
                        3 => TimeSpan.FromMinutes(1),
                        _ => HandleEndlessRetry(retryAttempt)
                    })
            );
            if (result == null || result.IsSuccessStatusCode == false)
            {
                logger.LogCritical("Couldn't report error to server. Error: {CheckId}{Message}", checkId == null ? "" : $"Check ID {checkId} ", message);
            }
        });

        return;

        // From the fourth attempt on, the delay is 2^(count − 2) minutes, capped at 30: attempt 4
        // waits 4 minutes, 5 waits 8 and 6 waits 16, while attempt 7 would reach 32 and is cut to
        // 30. Each call also logs a warning.
        TimeSpan HandleEndlessRetry(int count)
        {
            logger.LogWarning("Error logging attempt for '{Message}' (CheckId: {CheckId}) keeps failing...", message, checkId);
            return TimeSpan.FromMinutes(Math.Min(Math.Pow(2, count - 2), 30));
        }
    }
}

namespace Remote;

/// <summary>
/// Channel IDs in results are per check type, so the same integer means different things across
/// checks. The checkId tells them apart.
/// </summary>
public interface ITransportService
{
    /// <summary>
    /// Reports a check result.
    /// </summary>
    /// <param name="checkId">The ID of the check that was performed.</param>
    /// <param name="channelValues">A dictionary mapping channel IDs to <c>string</c>-encoded values.</param>
    public Task ReportResult(int checkId, Dictionary<int, string> channelValues);

    /// <summary>
    /// Flushes all results cached in RAM to the server.
    /// </summary>
    public Task FlushResultCache();
    
    /// <summary>
    /// If this <see cref="ITransportService"/> sends the errors it reports to the server.
    /// </summary>
    public bool TransmitErrors { get; set; }

    /// <summary>
    /// Reports a string message as an error.
    /// </summary>
    /// <param name="message">The message to report.</param>
    /// <param name="checkId">The ID of the check this error is associated with.</param>
    /// <param name="critical">If this error should be considered critical.</param>
    public void ReportError(string message, int? checkId = null, bool critical = false);
    
    /// <summary>
    /// Reports an exception as an error.
    /// </summary>
    /// <param name="exception">The exception to report.</param>
    /// <param name="checkId">The ID of the check this error is associated with.</param>
    /// <param name="critical">If this error should be considered critical.</param>
    public void ReportError(Exception exception, int? checkId = null, bool critical = false);
    
    /// <summary>
    /// Notifies the server that this remote instance is still alive.
    /// </summary>
    /// <returns>Server code version.</returns>
    public Task<int?> Heartbeat();

    /// <summary>
    /// Requests the configuration from the server.
    /// </summary>
    public Task<RemoteConfiguration?> RequestConfiguration();
}

using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;

namespace Remote;

/// <summary>
/// Sends this remote instance's requests to the backend with its backend token.
/// </summary>
/// <param name="httpClient">A client whose base address is the backend's address.</param>
public class AuthenticatedHttpSender(HttpClient httpClient, ITokenStore tokenStore, ILogger<AuthenticatedHttpSender> logger)
{
    /// <summary>
    /// Polly retries exceptions from sending, 5xx and 408 answers up to three times, waiting 1 s, 2
    /// s, then 3 s, so a request gets at most four tries and about 6 s of waiting. Other statuses,
    /// such as 400, are returned at once.
    /// </summary>
    private static readonly IAsyncPolicy<HttpResponseMessage> defaultPolicy = HttpPolicyExtensions
        .HandleTransientHttpError()
        .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(retryAttempt));

    /// <summary>
    /// Sends a request with the backend token.
    /// </summary>
    /// <param name="createRequest">Creates the request; called anew for every try.</param>
    /// <param name="policy">The policy to send under. By default, transient HTTP errors are retried a few times.</param>
    /// <returns>The response, whatever its status, or <c>null</c> if the request couldn't be sent.</returns>
    public async Task<HttpResponseMessage?> SendAuthenticatedAsync(Func<HttpRequestMessage> createRequest, IAsyncPolicy<HttpResponseMessage>? policy = null)
    {
        try
        {
            return await (policy ?? defaultPolicy).ExecuteAsync(() =>
            {
                // A request message can't be sent twice, so every try needs a new one.
                var request = createRequest();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenStore.Token);
                return httpClient.SendAsync(request);
            });
        }
        catch (Exception ex)
        {
            // A failure status left after the last try comes back as a response. Only an exception
            // gives null.
            logger.LogError(ex, "Couldn't send request to {BaseAddress}", httpClient.BaseAddress);
            return null;
        }
    }

    public class HeartbeatDto
    {
        public int CodeVersion { get; set; }
        public string SemVer { get; set; } = "";
        public string OSDescription { get; set; } = "";
        public DateTimeOffset ServerTime { get; set; }
        public string[]? Disks { get; set; }
    }
}

/*
 * Sends a GET request to the URL and reports the status code, the elapsed milliseconds, the body's
 * UTF-8 byte length and the body text.
 */
using System.Diagnostics;
using System.Text;
using Backend.Shared;

namespace Remote.Dispatchers;

public static class HttpDispatcher
{
    public static async Task<Dictionary<int, string>> DispatchHttpCheck(HttpClient client, string url)
    {
        HttpRequestMessage message = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = new Uri(url)
        };
        // With the default completion option, SendAsync buffers the whole body, so the time
        // includes the download; reading the string afterwards is not timed.
        var stopwatch = Stopwatch.StartNew();
        var response = await client.SendAsync(message);
        stopwatch.Stop();
        
        string responseString = await response.Content.ReadAsStringAsync();
        
        // Non-success codes such as 404 are reported as values, not thrown. The length comes from
        // re-encoding the decoded text as UTF-8, so it can differ from the bytes received in
        // another charset.
        return new Dictionary<int, string>()
        {
            [BuiltinChannels.Http.CHANNEL_STATUS_CODE] = ((int)response.StatusCode).ToString(), 
            [BuiltinChannels.Http.CHANNEL_TIME] = stopwatch.ElapsedMilliseconds.ToString(),
            [BuiltinChannels.Http.CHANNEL_LENGTH] = Encoding.UTF8.GetByteCount(responseString).ToString(),
            [BuiltinChannels.Http.CHANNEL_BODY] = responseString,
        };
    }
}

/*
 * Tests TransportService against a fake HttpMessageHandler that records each request's method,
 * path, authorization header and body and answers with a settable status and text. Every test uses
 * a base address ending in /api/ and the token secret, so the recorded paths start with /api and
 * the header reads Bearer secret.
 */
using System.Collections.Concurrent;
using System.Net;
using Backend.Shared;
using Microsoft.Extensions.Logging.Abstractions;

namespace Remote.Tests;

public class TransportServiceTests
{
    private record SentRequest(HttpMethod Method, string Path, string? Authorization, string Body);

    private class FakeBackend : HttpMessageHandler
    {
        public ConcurrentQueue<SentRequest> Requests { get; } = new();
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string Answer { get; set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests without content, such as the GET of the configuration, record an empty
            // body.
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Enqueue(new(request.Method, request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(), body));
            return new HttpResponseMessage(Status) { Content = new StringContent(Answer) };
        }
    }

    private readonly FakeBackend backend = new();
    private readonly TransportService transport;

    public TransportServiceTests()
    {
        // The token is set directly on the configuration, so SetTokenAsync and its prompt are not
        // used.
        var configService = new ConfigService(Path.GetTempFileName()) { Config = { BackendToken = "secret" } };
        var client = new HttpClient(backend) { BaseAddress = new Uri("http://backend.test/api/") };
        var httpSender = new AuthenticatedHttpSender(client, new TokenStore(configService), NullLogger<AuthenticatedHttpSender>.Instance);
        transport = new TransportService(httpSender, NullLogger<TransportService>.Instance);
    }

    [Fact]
    public async Task HeartbeatPostsWithTokenAndReturnsServerVersion()
    {
        backend.Answer = "7";
        Assert.Equal(7, await transport.Heartbeat());

        var request = Assert.Single(backend.Requests);
        Assert.Equal((HttpMethod.Post, "/api/heartbeat", "Bearer secret"), (request.Method, request.Path, request.Authorization));
        // Bodies are serialized with web defaults, so property names are camel case.
        Assert.Contains("\"codeVersion\":1", request.Body);

        backend.Answer = "no number";
        // An answer that doesn't parse as a number gives null instead of throwing.
        Assert.Null(await transport.Heartbeat());
    }

    [Fact]
    public async Task RequestConfigurationReadsChecksAndRejectsOtherAnswers()
    {
        // The check type is read as its name and the interval as a TimeSpan string of one minute.
        backend.Answer = """{"checks":[{"id":3,"checkType":"Disk","interval":"00:01:00","driveName":"/"}]}""";
        var configuration = await transport.RequestConfiguration();

        Assert.Equal(new RemoteCheck(3, CheckType.Disk, TimeSpan.FromMinutes(1), DriveName: "/"), Assert.Single(configuration!.Checks));
        Assert.Equal((HttpMethod.Get, "/api/config"), (backend.Requests.Single().Method, backend.Requests.Single().Path));

        backend.Answer = "<html>not json</html>";
        Assert.Null(await transport.RequestConfiguration());
    }

    [Fact]
    public async Task ResultsThatCouldNotBePostedGoOutWithNextFlush()
    {
        transport.TransmitErrors = false;
        backend.Status = HttpStatusCode.BadRequest;
        // The rejected post leaves the result in the cache, and with TransmitErrors off no error
        // request is sent.
        await transport.ReportResult(4, new() { [0] = "0.5" });

        backend.Status = HttpStatusCode.OK;
        await transport.FlushResultCache();

        // Two posts go to results: the rejected one and the flush that resends the cached result.
        Assert.Equal(["/api/results", "/api/results"], backend.Requests.Select(request => request.Path));
        Assert.Contains("\"checkId\":4", backend.Requests.Last().Body);

        backend.Requests.Clear();
        // A successful flush empties the cache, so a second flush sends nothing.
        await transport.FlushResultCache();
        Assert.Empty(backend.Requests);
    }

    [Fact]
    public async Task ErrorsArePostedToTheirCheckOnlyWhileTransmitErrors()
    {
        transport.TransmitErrors = false;
        transport.ReportError("dropped", 5);
        transport.TransmitErrors = true;
        transport.ReportError("general");
        transport.ReportError(new InvalidOperationException("boom"), 5);

        // Errors are posted in the background, so the test polls until two requests arrive and
        // then waits 200 ms more to catch a late third.
        for (var i = 0; i < 100 && backend.Requests.Count < 2; i++)
            await Task.Delay(50);
        await Task.Delay(200);

        // The error without a check ID goes to error and the one with ID 5 goes to error/5, while
        // the message reported with TransmitErrors off is never sent.
        Assert.Equal(["/api/error", "/api/error/5"], backend.Requests.Select(request => request.Path).Order());
        Assert.Contains(backend.Requests, request => request.Path == "/api/error/5" && request.Body.Contains("boom"));
        Assert.DoesNotContain(backend.Requests, request => request.Body.Contains("dropped"));
    }
}

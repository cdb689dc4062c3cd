// A stand-in for the backend server, which is not part of this repository. It serves the remote agent's
// calls on this machine (heartbeat, config, results, error) so that the agent can be run end to end,
// and does no more than log what the agent sends. Settings, on the command line:
//   --Token <token>        the token every request must carry as "Authorization: Bearer <token>"
//   --Checks <file>        the JSON file answered to GET config, read on each request
//   --CodeVersion <n>      the code version answered to heartbeats (1 by default)

var app = WebApplication.Create(args);
var token = app.Configuration["Token"] ?? throw new InvalidOperationException("--Token is required");
var checksFile = app.Configuration["Checks"] ?? throw new InvalidOperationException("--Checks is required");
var codeVersion = app.Configuration["CodeVersion"] ?? "1";

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization == $"Bearer {token}")
        await next();
    else
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
});

app.MapPost("/heartbeat", (Heartbeat heartbeat, ILogger<Program> logger) =>
{
    logger.LogInformation("Heartbeat: OS {OS}, disks {Disks}, code version {CodeVersion} ({SemVer}), time {Time}",
        heartbeat.OSDescription, string.Join(", ", heartbeat.Disks ?? []), heartbeat.CodeVersion, heartbeat.SemVer, heartbeat.ServerTime);
    return codeVersion;
});

app.MapGet("/config", () => Results.Text(File.ReadAllText(checksFile), "application/json"));

app.MapPost("/results", (CheckResult[] results, ILogger<Program> logger) =>
{
    foreach (var result in results)
        logger.LogInformation("Result of check {CheckId} recorded {Recorded}: {Values}",
            result.CheckId, result.Recorded, string.Join(", ", result.ChannelValues.Select(value => $"[{value.Key}] {value.Value}")));
});

app.MapPost("/error/{checkId:int?}", (int? checkId, CheckError error, ILogger<Program> logger) =>
    logger.LogWarning("Error of check {CheckId}: {Message}", checkId?.ToString() ?? "(none)", error.Message));

app.Run();

record Heartbeat(int CodeVersion, string SemVer, string OSDescription, DateTimeOffset ServerTime, string[]? Disks);

record CheckResult(int CheckId, DateTimeOffset Recorded, Dictionary<int, string> ChannelValues);

record CheckError(string Message);

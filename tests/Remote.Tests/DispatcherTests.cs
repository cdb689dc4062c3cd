/*
 * Runs each dispatcher directly on this machine and checks the channel values it returns as
 * strings. It tests ranges for CPU, memory and disk usage, counts for processes and folders, and
 * exact values for an HTTP answer from a local listener and for an existing file.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Backend.Shared;
using Remote.Dispatchers;

namespace Remote.Tests;

public class DispatcherTests
{
    [Fact]
    public async Task CpuAndMemoryGiveTotalUsageBetweenZeroAndOne()
    {
        // Both checks are read on channel 0 and parsed with the invariant culture, and the value
        // must lie between 0 and 1.
        foreach (var values in new[] { await CpuDispatcher.DispatchCpuCheck(), await MemoryDispatcher.DispatchMemoryCheck() })
            Assert.InRange(double.Parse(values[0], CultureInfo.InvariantCulture), 0, 1);
    }

    [Fact]
    public void DiskGivesUsageAndFreeBytesOfRoot()
    {
        var values = DiskDispatcher.DispatchDiskCheck("/");

        Assert.InRange(double.Parse(values[BuiltinChannels.Disk.CHANNEL_USAGE_PERCENT], CultureInfo.InvariantCulture), 0, 1);
        Assert.True(long.Parse(values[BuiltinChannels.Disk.CHANNEL_FREE_BYTES]) > 0);
    }

    [Fact]
    public async Task MissingDriveAndMissingFileThrowDispatchProblem()
    {
        // A drive or file that isn't there must throw DispatchProblemException rather than return
        // values.
        Assert.Throws<DispatchProblemException>(() => DiskDispatcher.DispatchDiskCheck("/no-such-drive"));
        await Assert.ThrowsAsync<DispatchProblemException>(() => FileDispatcher.DispatchFileCheck(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
    }

    [Fact]
    public void ProcessCountsOnlyMatchingProcesses()
    {
        var ownName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        // The regex is anchored at both ends so only processes with exactly this name count, and
        // this test's own process makes the count at least 1.
        Assert.True(int.Parse(ProcessDispatcher.DispatchProcessCheck($"^{ownName}$")[BuiltinChannels.Process.CHANNEL_PROCESS_COUNT]) >= 1);
        Assert.Equal("0", ProcessDispatcher.DispatchProcessCheck("^no-such-process-name$")[BuiltinChannels.Process.CHANNEL_PROCESS_COUNT]);
    }

    [Fact]
    public async Task HttpGivesStatusLengthAndBody()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped right away so that
        // HttpListener can bind that port.
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/";
        portFinder.Stop();
        using var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 404;
            // The ö takes two bytes in UTF-8, so these nine characters give a length of 10, which
            // shows that the length channel counts bytes.
            await context.Response.OutputStream.WriteAsync("nöt found"u8.ToArray());
            context.Response.Close();
        });

        var values = await HttpDispatcher.DispatchHttpCheck(new HttpClient(), url);
        await serving;

        Assert.Equal("404", values[BuiltinChannels.Http.CHANNEL_STATUS_CODE]);
        Assert.Equal("10", values[BuiltinChannels.Http.CHANNEL_LENGTH]);
        Assert.Equal("nöt found", values[BuiltinChannels.Http.CHANNEL_BODY]);
    }

    [Fact]
    public void FolderCountsAndSumsMatchingFilesOfSubfolders()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.log"), "12345");
        File.WriteAllText(Path.Combine(folder, "sub", "b.log"), "123");
        File.WriteAllText(Path.Combine(folder, "sub", "c.txt"), "1234567");

        // Only a.log (5 bytes) and sub/b.log (3 bytes) match, so the count is 2 and the size 5 + 3
        // = 8; c.txt is left out.
        var values = FolderDispatcher.DispatchFolderCheck(folder, @"\.log$");

        Assert.Equal("2", values[BuiltinChannels.Folder.CHANNEL_MATCHES]);
        Assert.Equal("8", values[BuiltinChannels.Folder.CHANNEL_SIZE]);
    }

    [Fact]
    public async Task FileGivesOneForExistingFile()
    {
        var values = await FileDispatcher.DispatchFileCheck(Path.GetTempFileName());

        Assert.Equal("1", values[BuiltinChannels.File.CHANNEL_FILE_EXISTS]);
    }
}

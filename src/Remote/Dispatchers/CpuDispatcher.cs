/*
 * Samples CPU usage over a short interval and returns it as a map from channel key to usage,
 * written as an invariant-culture fraction where 1 means fully busy. DispatchCpuCheck picks one
 * sampler by operating system. The Windows sampler reads performance counters twice. The Linux
 * sampler compares two /proc/stat snapshots per core and in total. The macOS sampler parses the
 * output of top, and the fallback measures only this process's own CPU time. Per-core results use
 * key index + 1, and the aggregate goes under BuiltinChannels.CPU.CHANNEL_TOTAL_USAGE.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Backend.Shared;

namespace Remote.Dispatchers;

public static partial class CpuDispatcher
{
    /// <summary>
    /// Gap between the two readings in the Windows, Linux and fallback samplers, so each of those
    /// calls takes at least this long; the macOS path relies on top's own sampling instead.
    /// </summary>
    private static readonly TimeSpan sampleDelay = TimeSpan.FromSeconds(1);

    public static async Task<Dictionary<int, string>> DispatchCpuCheck()
    {
        if (OperatingSystem.IsWindows())
            return await WindowsGetCpuUsageAsync();

        if (OperatingSystem.IsLinux())
            return await LinuxGetCpuUsageAsync();

        if (OperatingSystem.IsMacOS())
            return await MacOSGetCpuUsageAsync();

        return await FallbackGetCpuUsageAsync();
    }

    [SupportedOSPlatform("windows")]
    private static async Task<Dictionary<int, string>> WindowsGetCpuUsageAsync()
    {
        // One counter per logical processor; counter instance names are the processor indexes "0",
        // "1", and so on.
        var windowsPerformanceCounters = new PerformanceCounter[Environment.ProcessorCount];

        // The value returned by the first NextValue() call is invalid. Therefore we make an initial call that we ignore.
        var totalCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        totalCounter.NextValue();

        for (var i = 0; i < windowsPerformanceCounters.Length; i++)
        {
            windowsPerformanceCounters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
            windowsPerformanceCounters[i].NextValue();
        }

        // The second NextValue() call measures the interval since the priming call, so this delay
        // sets the averaging window.
        await Task.Delay(sampleDelay);

        var result = new Dictionary<int, string>();

        // The counter reports percent, so dividing by 100 gives a fraction; for example, 37.5
        // becomes "0.375".
        result[BuiltinChannels.CPU.CHANNEL_TOTAL_USAGE] = (totalCounter.NextValue() / 100).ToString(CultureInfo.InvariantCulture);

        for (var i = 0; i < windowsPerformanceCounters.Length; i++)
        {
            // Core 0 is written under key 1, keeping per-core keys one above the processor index.
            result[i + 1] = (windowsPerformanceCounters[i].NextValue() / 100).ToString(CultureInfo.InvariantCulture);
        }

        return result;
    }

    private static async Task<Dictionary<int, string>> LinuxGetCpuUsageAsync()
    {
        // /proc/stat counters are cumulative since boot, so usage only comes from the difference
        // between two snapshots taken one sampleDelay apart.
        var sample1 = await GetLinuxCpuSample();

        await Task.Delay(sampleDelay);

        var sample2 = await GetLinuxCpuSample();

        var result = new Dictionary<int, string>();

        // If either read failed, the method throws; the total entry is added only when both
        // snapshots contained the aggregate line.
        if (sample1 != null && sample2 != null)
        {
            if (sample1.TotalSample != null && sample2.TotalSample != null)
                result[BuiltinChannels.CPU.CHANNEL_TOTAL_USAGE] = LinuxCpuSample.GetUsagePercent(sample1.TotalSample, sample2.TotalSample);

            // Only cores present in both snapshots are compared, so a core that appears in just
            // one is skipped rather than failing a dictionary lookup.
            foreach (var core in sample1.CoreSamples.Keys.Intersect(sample2.CoreSamples.Keys))
            {
                result[core + 1] = LinuxCpuSample.GetUsagePercent(sample1.CoreSamples[core], sample2.CoreSamples[core]);
            }

            return result;
        }

        throw new Exception("Couldn't read CPU usage");
    }

    private class LinuxCpuSample
    {
        public long Total { get; set; }
        public long Idle { get; set; }
        public static string GetUsagePercent(LinuxCpuSample before, LinuxCpuSample after)
        {
            // Example: Total 1000 → 1200 and Idle 800 → 950 gives totalDiff 200 and idleDiff 150,
            // so usage is 1 − 0.75 = "0.25"; when totalDiff is not positive the method returns "0"
            // instead of dividing.
            var totalDiff = after.Total - before.Total;
            var idleDiff = after.Idle - before.Idle;

            if (totalDiff > 0)
                return (1.0 - (double)idleDiff / totalDiff).ToString(CultureInfo.InvariantCulture);
            else
                return "0";
        }
    }

    private class LinuxCpuSampleSummary
    {
        public LinuxCpuSample? TotalSample { get; set; }
        public Dictionary<int, LinuxCpuSample> CoreSamples { get; set; } = [];
    }

    /// <summary>
    /// Any exception while reading or parsing, including long.Parse failures inside ParseCpuLine,
    /// turns into a null summary.
    /// </summary>
    private static async Task<LinuxCpuSampleSummary?> GetLinuxCpuSample()
    {
        try
        {
            var lines = await File.ReadAllLinesAsync("/proc/stat");
            var summary = new LinuxCpuSampleSummary();

            foreach (var line in lines)
            {
                // The aggregate line is "cpu" followed by a space, so it must be tested before the
                // bare "cpu" prefix, which also matches per-core lines such as "cpu3".
                if (line.StartsWith("cpu "))
                {
                    summary.TotalSample = ParseCpuLine(line);
                }
                else if (line.StartsWith("cpu"))
                {
                    var match = LinuxCpuCoreRegex().Match(line);

                    if (match.Success && int.TryParse(match.Groups[1].Value, out var coreIndex))
                    {
                        var sample = ParseCpuLine(line);

                        if (sample != null)
                            summary.CoreSamples[coreIndex] = sample;
                    }
                }
            }

            return summary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Captures the numeric core index from lines like "cpu12 ..."; other lines starting with "cpu"
    /// are ignored.
    /// </summary>
    [GeneratedRegex("^cpu(\\d+)\\s")]
    public static partial Regex LinuxCpuCoreRegex();

    private static LinuxCpuSample? ParseCpuLine(string line)
    {
        // parts[0] is the "cpu"/"cpuN" label, so the numbers start at index 1.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length >= 5)
        {
            long user = long.Parse(parts[1]);
            long nice = long.Parse(parts[2]);
            long system = long.Parse(parts[3]);
            long idle = long.Parse(parts[4]);

            // Idle holds only the idle column, so iowait, irq and softirq, when present, count as
            // busy time in the usage figure.
            long total = user + nice + system + idle;

            // If there are extra fields (iowait, irq, etc.)
            if (parts.Length >= 8)
            {
                long iowait = long.Parse(parts[5]);
                long irq = long.Parse(parts[6]);
                long softirq = long.Parse(parts[7]);
                total += iowait + irq + softirq;
            }

            return new LinuxCpuSample { Total = total, Idle = idle };
        }

        // Lines with fewer than four numeric fields produce no sample.
        return null;
    }
    private static async Task<Dictionary<int, string>> MacOSGetCpuUsageAsync()
    {
        // Runs top for two samples without listing processes; only the last "CPU usage:" line is
        // used.
        var startInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/top",
            Arguments = "-l 2 -n 0 -F",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo) ?? throw new DispatchProblemException("Couldn't get CPU usage");

        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        var cpuUsageLines = output.Split('\n')
            .Where(l => l.Contains("CPU usage:"))
            .ToList();

        if (cpuUsageLines.Count >= 2)
        {
            string lastLine = cpuUsageLines.Last();
            string[] parts = lastLine.Split(',');
            if (parts.Length >= 3)
            {
                // For "CPU usage: 5.12% user, 10.25% sys, 84.62% idle", the text before each '%'
                // ends with the number, so the last whitespace-separated token gives 5.12 and
                // 10.25, and the result is 15.37 / 100 = "0.1537".
                string userPart = parts[0].Split('%')[0];
                string sysPart = parts[1].Split('%')[0];

                if (double.TryParse(userPart.Split()[^1], out var user) &&
                    double.TryParse(sysPart.Split()[^1], out var sys))
                {
                    var total = user + sys;
                    return new Dictionary<int, string>
                    {
                        [BuiltinChannels.CPU.CHANNEL_TOTAL_USAGE] = (total / 100).ToString(CultureInfo.InvariantCulture)
                    };
                }
            }
        }

        throw new DispatchProblemException("Couldn't get CPU usage");
    }

    private static async Task<Dictionary<int, string>> FallbackGetCpuUsageAsync()
    {
        var startTime = DateTime.UtcNow;
        var startCpuUsage = Process.GetCurrentProcess().TotalProcessorTime;

        await Task.Delay(sampleDelay);

        var endTime = DateTime.UtcNow;
        var usedCpuMilliseconds = (Process.GetCurrentProcess().TotalProcessorTime - startCpuUsage).TotalMilliseconds;
        var totalPassedTime = (endTime - startTime).TotalMilliseconds;

        // Reflects only this process's CPU time, spread over all processors; for example, 500 ms
        // used on 4 cores over 1000 ms gives 500 / 4000 = 0.125.
        var cpuUsageTotal = usedCpuMilliseconds / (Environment.ProcessorCount * totalPassedTime);

        return new Dictionary<int, string>
        {
            [BuiltinChannels.CPU.CHANNEL_TOTAL_USAGE] = cpuUsageTotal.ToString(CultureInfo.InvariantCulture)
        };
    }
}

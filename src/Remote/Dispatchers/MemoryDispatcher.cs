/*
 * Reports system memory as a used fraction and free bytes, choosing a WMI query on Windows or
 * parsing /proc/meminfo on Linux at run time; other systems get PlatformNotSupportedException.
 * Both paths read kilobyte figures and multiply them by 1024 to get bytes, then compute usage as
 * one minus free over total.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using Backend.Shared;

namespace Remote.Dispatchers;

public static class MemoryDispatcher
{
    /// <summary>
    /// Aliases of the shared Memory channel numbers, so both platform methods key their results the
    /// same way.
    /// </summary>
    public const int CHANNEL_USAGE_PERCENT = BuiltinChannels.Memory.CHANNEL_USAGE_PERCENT;
    public const int CHANNEL_FREE_BYTES = BuiltinChannels.Memory.CHANNEL_FREE_BYTES;

    public static async Task<Dictionary<int, string>> DispatchMemoryCheck()
    {
        if (OperatingSystem.IsWindows())
            return WindowsGetMemoryUsage();
        if (OperatingSystem.IsLinux())
            return await LinuxGetMemoryUsageAsync();
        throw new PlatformNotSupportedException();
    }

    [SupportedOSPlatform("windows")]
    private static Dictionary<int, string> WindowsGetMemoryUsage()
    {
        // Win32_OperatingSystem normally yields one object; if it yields several, the last one's
        // values win.
        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");

        ulong totalBytes = 0, freeBytes = 0;

        foreach (var managementObject in searcher.Get())
        {
            // Both WMI properties are in kilobytes and are scaled to bytes here.
            totalBytes = (ulong.Parse(managementObject["TotalVisibleMemorySize"].ToString() ?? "") * 1024);
            freeBytes = (ulong.Parse(managementObject["FreePhysicalMemory"].ToString() ?? "") * 1024);
        }

        return new Dictionary<int, string>
        {
            [CHANNEL_USAGE_PERCENT] = (1 - (double)freeBytes / totalBytes).ToString(CultureInfo.InvariantCulture),
            [CHANNEL_FREE_BYTES] = freeBytes.ToString(CultureInfo.InvariantCulture),
        };
    }

    private static async Task<Dictionary<int, string>> LinuxGetMemoryUsageAsync()
    {
        // Lines look like "MemTotal:   16384 kB", so splitting on spaces and tabs gives the name,
        // the number and the unit.
        char[] splitChars = [' ', '\t'];
        string[] lines = await File.ReadAllLinesAsync("/proc/meminfo");

        ulong totalBytes = 0;
        ulong freeBytes = 0;

        foreach (string line in lines)
        {
            var parts = line.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);

            // Lines without a numeric second field are skipped.
            if (parts.Length < 2 || !ulong.TryParse(parts[1], out ulong value))
                continue;
            value *= 1024;
            
            // Free memory is MemFree plus Buffers plus Cached, counting cache as reclaimable;
            // names are compared whole, so SwapCached is not added. Example: 1000, 200 and 800 kB
            // give 2000 kB, which is 2048000 bytes.
            switch (parts[0].TrimEnd(':'))
            {
                case "MemTotal":
                    totalBytes = value;
                    break;
                case "MemFree":
                    freeBytes += value;
                    break;
                case "Buffers":
                    freeBytes += value;
                    break;
                case "Cached":
                    freeBytes += value;
                    break;
            }
        }

        // With MemTotal at 8000 kB and 2000 kB free, usage is 1 - 2000/8000 = 0.75.
        return new Dictionary<int, string>
        {
            [CHANNEL_USAGE_PERCENT] = (1 - (double)freeBytes / totalBytes).ToString(CultureInfo.InvariantCulture),
            [CHANNEL_FREE_BYTES] = freeBytes.ToString(CultureInfo.InvariantCulture),
        };
    }
}

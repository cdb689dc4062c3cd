/*
 * Finds a mounted drive by name and reports its used fraction and free bytes, keyed by the Disk
 * channel numbers.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Backend.Shared;

namespace Remote.Dispatchers;

public static class DiskDispatcher
{
    public static Dictionary<int, string> DispatchDiskCheck(string driveName)
    {
        // On Windows, short names become the root form DriveInfo uses: "c" becomes "C:\", "c:"
        // becomes "C:\" and "c:/" becomes "C:\".
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            driveName = driveName.Trim();

            if (driveName.Length == 1)
                driveName += ":\\";
            else if (driveName.EndsWith(':'))
                driveName += "\\";

            driveName = driveName
                .Replace("/", "\\")
                .ToUpperInvariant();
        }

        // The name must equal a whole drive root, ignoring case; otherwise
        // DispatchProblemException is thrown.
        var drive = DriveInfo.GetDrives().FirstOrDefault(drive => drive.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new DispatchProblemException($"Drive {driveName} isn't present");

        // Usage is a fraction from 0 to 1, not a percentage: 25 GB free of 100 GB gives 0.75.
        return new Dictionary<int, string>
        {
            [BuiltinChannels.Disk.CHANNEL_USAGE_PERCENT] = (1 - (double)drive.AvailableFreeSpace / drive.TotalSize).ToString(CultureInfo.InvariantCulture), 
            [BuiltinChannels.Disk.CHANNEL_FREE_BYTES] = drive.AvailableFreeSpace.ToString(CultureInfo.InvariantCulture)
        };
    }
}

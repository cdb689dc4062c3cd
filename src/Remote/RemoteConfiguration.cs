using Backend.Shared;

namespace Remote;

/// <summary>
/// The configuration the backend gives this remote instance.
/// </summary>
/// <param name="Checks">The checks to run.</param>
public record RemoteConfiguration(List<RemoteCheck> Checks);

/// <summary>
/// A check to run, with the arguments its dispatcher takes.
/// </summary>
/// <param name="Id">The ID the check's results and errors are reported with.</param>
/// <param name="CheckType">The kind of check, which picks its dispatcher.</param>
/// <param name="Interval">The time between two runs of the check.</param>
/// <param name="DriveName">Disk: the drive to measure.</param>
/// <param name="Regex">Process: the process names to count; Folder: the file names to count. <c>null</c> counts all.</param>
/// <param name="Url">Http: the URL to request.</param>
/// <param name="Path">Folder and File: the path to look at.</param>
public record RemoteCheck(int Id, CheckType CheckType, TimeSpan Interval, string? DriveName = null, string? Regex = null, string? Url = null, string? Path = null);

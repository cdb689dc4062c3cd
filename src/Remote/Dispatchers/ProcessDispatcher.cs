/*
 * Counts running processes, optionally only those whose name matches a regex, ignoring case, and
 * reports the count on the process-count channel.
 */
using System.Text.RegularExpressions;
using Backend.Shared;

namespace Remote.Dispatchers;

public static class ProcessDispatcher
{
    public static Dictionary<int, string> DispatchProcessCheck(string? regex)
    {
        IEnumerable<System.Diagnostics.Process> processes = System.Diagnostics.Process.GetProcesses();

        if (regex is not null)
        {
            // The filter is lazy and runs once, when Count() enumerates it; an unanchored pattern
            // matches anywhere in the name.
            processes = processes.Where(process => Regex.IsMatch(process.ProcessName, regex, RegexOptions.IgnoreCase));
        }

        return new Dictionary<int, string>
        {
            [BuiltinChannels.Process.CHANNEL_PROCESS_COUNT] = processes.Count().ToString()
        };
    }
}

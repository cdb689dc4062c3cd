/*
 * Walks a folder tree and reports how many files match an optional regex and their total size in
 * bytes.
 */
using System.Text.RegularExpressions;
using Backend.Shared;

namespace Remote.Dispatchers;

public static class FolderDispatcher
{
    public static Dictionary<int, string> DispatchFolderCheck(string path, string? regex)
    {
        long size = 0;
        uint matches = 0;
        
        // The regex uses default options, so it is case-sensitive.
        Regex? regexObject = regex is not null ? new Regex(regex) : null;
        var directory = new DirectoryInfo(path);
        
        // The search recurses into every subdirectory. The regex is tested against the file name
        // only, not the path, and a null regex counts every file.
        foreach (var fileInfo in directory.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            if (regexObject?.IsMatch(fileInfo.Name) ?? true)
            {
                size += fileInfo.Length;
                matches++;
            }
        }

        return new Dictionary<int, string>
        {
            [BuiltinChannels.Folder.CHANNEL_MATCHES] = matches.ToString(),
            [BuiltinChannels.Folder.CHANNEL_SIZE] = size.ToString()
        };
    }
}

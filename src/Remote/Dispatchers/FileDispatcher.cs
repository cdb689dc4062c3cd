/*
 * Reports "1" when the path names an existing file and throws DispatchProblemException otherwise,
 * so a missing file surfaces as an error.
 */
using Backend.Shared;

namespace Remote.Dispatchers;

public static class FileDispatcher
{
    public static Task<Dictionary<int, string>> DispatchFileCheck(string path)
    {
        if (!File.Exists(path))
            throw new DispatchProblemException($"Couldn't find file '{path}'");

        return Task.FromResult(new Dictionary<int, string>
        {
            [BuiltinChannels.File.CHANNEL_FILE_EXISTS] = "1"
        });
    }
}

/*
 * Fixed channel numbers for each check kind, which the dispatchers use as keys in the dictionaries
 * they return. Numbers restart at 0 for each kind, so Disk and Memory share 0 for the used
 * fraction and 1 for free bytes.
 */
namespace Backend.Shared;

public static class BuiltinChannels
{
    public class CPU
    {
        public const int CHANNEL_TOTAL_USAGE = 0;
    }

    public static class Disk
    {
        public const int CHANNEL_USAGE_PERCENT = 0;
        public const int CHANNEL_FREE_BYTES = 1;
    }

    public static class File
    {
        public const int CHANNEL_FILE_EXISTS = 0;
    }

    public static class Folder
    {
        public const int CHANNEL_MATCHES = 0;
        public const int CHANNEL_SIZE = 1;
    }

    public static class Http
    {
        public const int CHANNEL_STATUS_CODE = 0;
        public const int CHANNEL_TIME = 1;
        public const int CHANNEL_LENGTH = 2;
        /// <summary>
        /// This channel carries the raw response text, not a number.
        /// </summary>
        public const int CHANNEL_BODY = 3; 
    }

    public static class Memory
    {
        public const int CHANNEL_USAGE_PERCENT = 0;
        public const int CHANNEL_FREE_BYTES = 1;
    }

    public static class Process
    {
        public const int CHANNEL_PROCESS_COUNT = 0;
    }
}

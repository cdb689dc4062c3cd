namespace Backend.Shared;

/// <summary>
/// An enum representing the possible types of checks.
/// </summary>
public enum CheckType
{
    /// <summary>
    /// Values are implicit from order (CPU = 0 … File = 6), so inserting or reordering members
    /// changes their numeric values.
    /// </summary>
    CPU,
    Memory,
    Disk,
    Process,
    Http,
    Folder,
    File
}

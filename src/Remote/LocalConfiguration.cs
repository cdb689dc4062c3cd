namespace Remote;

/// <summary>
/// This remote instance's own settings, kept on disk.
/// </summary>
public class LocalConfiguration
{
    /// <summary>
    /// The backend's address; the paths of its calls are relative to it.
    /// </summary>
    public string BackendAddress { get; set; } = "http://localhost:5000/";

    /// <summary>
    /// The backend token; empty until one is set.
    /// </summary>
    public string BackendToken { get; set; } = "";
}

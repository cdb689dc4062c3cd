namespace Remote;

/// <summary>
/// Thrown by a dispatcher when the target of its check can't be measured, such as a drive that isn't there.
/// Reported as that check's error.
/// </summary>
public class DispatchProblemException(string message) : Exception(message);

namespace Remote;

/// <summary>
/// Token has no setter here; SetTokenAsync is the only way to change it through this interface.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// The current backend token.
    /// </summary>
    public string Token { get; }

    /// <summary>
    /// Sets the backend token to the given value.
    /// </summary>
    /// <param name="getNewToken">A function to retrieve the new token. This will only be called if setting the token fails.</param>
    /// <exception cref="Exception">Setting the configuration token failed.</exception>
    public Task SetTokenAsync(Func<Task<string>> getNewToken);
}

namespace Remote;

/// <summary>
/// Keeps the backend token in the settings of the <see cref="IConfigService"/>.
/// </summary>
public class TokenStore(IConfigService configService) : ITokenStore
{
    public string Token => configService.Config.BackendToken;

    public async Task SetTokenAsync(Func<Task<string>> getNewToken)
    {
        // A stored token is never replaced, and the callback isn't called.
        if (Token != "")
            return;

        var token = await getNewToken();
        // Nothing is stored when the answer is empty or whitespace.
        if (string.IsNullOrWhiteSpace(token))
            throw new Exception("No backend token was given");

        configService.Config.BackendToken = token;
        configService.PersistConfig();
    }
}

/*
 * Tests that ConfigService round-trips its settings through a file and that TokenStore asks for a
 * token only while none is stored, each test on a fresh temporary path.
 */
namespace Remote.Tests;

public class SettingsTests
{
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    [Fact]
    public void LoadConfigReadsWhatPersistConfigWrote()
    {
        var configService = new ConfigService(path);
        // The file doesn't exist yet, so loading keeps the defaults.
        configService.LoadConfig();
        new ConfigService(path) { Config = { BackendAddress = "http://localhost:5099/", BackendToken = "secret" } }.PersistConfig();

        configService.LoadConfig();

        Assert.Equal(("http://localhost:5099/", "secret"), (configService.Config.BackendAddress, configService.Config.BackendToken));
    }

    [Fact]
    public async Task TokenStoreAsksForTokenOnlyWhileNoneIsStored()
    {
        var tokenStore = new TokenStore(new ConfigService(path));
        var asked = 0;

        // An empty token throws and stores nothing, so the next call still asks, while the third
        // call is skipped and leaves asked at 1.
        await Assert.ThrowsAsync<Exception>(() => tokenStore.SetTokenAsync(() => Task.FromResult("")));
        await tokenStore.SetTokenAsync(() => Task.FromResult($"token{++asked}"));
        await tokenStore.SetTokenAsync(() => Task.FromResult($"token{++asked}"));

        var reloaded = new ConfigService(path);
        reloaded.LoadConfig();
        Assert.Equal((1, "token1"), (asked, new TokenStore(reloaded).Token));
    }
}

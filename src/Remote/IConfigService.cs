/*
 * Contract for holding a local configuration and saving or loading it.
 */
namespace Remote;

public interface IConfigService
{
    public LocalConfiguration Config { get; set; }

    public void PersistConfig();

    public void LoadConfig();
}

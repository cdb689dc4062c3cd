/*
 * Contract for receiving remote configuration changes and stopping dispatch.
 */
namespace Remote;

public interface IDispatchService
{
    public void OnConfigurationChange(RemoteConfiguration configuration);

    public void Stop();
}

/*
 * Activates and deactivates instance projection work for one full-row worker key.
 */
namespace Selravo.Atlas.Presentation.Hubs;

public interface IInstanceProjectionLifecycle
{
    void Activate(FullRowWorkerKey key);

    void Deactivate(FullRowWorkerKey key);
}

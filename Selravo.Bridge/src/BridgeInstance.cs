using Selravo.Core.Licensing;

namespace Selravo.Bridge;

/// <summary>
/// Holds the stored identity of this Bridge instance (serial and display name) and the lifecycle
/// events found while loading it.
/// </summary>
public sealed class BridgeInstance
{
    private const string Component = "Bridge";

    private readonly InstanceInfo _instanceInfo;

    public BridgeInstance(ILogger<BridgeInstance> logger, string dataPath)
    {
        try
        {
            _instanceInfo = InstanceInfo.Initialize(logger, Component, dataPath, out var lifecycleEvents);
            PendingLifecycleEvents = lifecycleEvents;
        }
        catch (Exception ex)
        {
            logger.LogCritical("{Component} failed to initialize instance information: {Exception}", Component, ex.Message);

            // A failed identity load ends the process with exit code 1; the rethrow only
            // satisfies the compiler, since Exit does not return.
            Environment.Exit(1);
            throw;
        }
    }

    public string Serial => _instanceInfo.Serial;

    public string Name => _instanceInfo.DisplayName(Component);

    /// <summary>Lifecycle events found while loading the identity.</summary>
    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; }
}

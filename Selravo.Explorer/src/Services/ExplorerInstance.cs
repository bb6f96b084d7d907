/*
 * Initializes the Explorer instance identity from the data path at construction and exposes its
 * serial, creation time, display name, description and the lifecycle events produced while
 * initializing. A failure logs a critical message and ends the process with exit code 1 unless
 * ExitOverride is set. Save writes a new name and description and replaces the cached identity
 * with the one it returns.
 */
using Selravo.Core.Licensing;

namespace Selravo.Explorer.Services;

public sealed class ExplorerInstance
{
    private const string Component = "Explorer";

    private InstanceInfo _instanceInfo;
    private readonly string _dataPath;

    /// <summary>
    /// Test seam: replaces Environment.Exit when non-null so tests can verify the failure
    /// path without terminating the process.
    /// </summary>
    internal static Action<int>? ExitOverride { get; set; }

    public ExplorerInstance(ILogger<ExplorerInstance> logger, string dataPath)
    {
        _dataPath = dataPath;

        try
        {
            _instanceInfo = InstanceInfo.Initialize(logger, Component, dataPath,
                out var lifecycleEvents);
            PendingLifecycleEvents = lifecycleEvents;
        }
        catch (Exception ex)
        {
            logger.LogCritical("{Component} failed to initialize instance information: " +
                "{Exception}",
                Component, ex.Message);

            // With the override set, the constructor returns normally and leaves the pending
            // events empty.
            if (ExitOverride is not null)
            {
                ExitOverride(1);
                PendingLifecycleEvents = Array.Empty<InstanceLifecycleEvent>();
            }
            else
            {
                Environment.Exit(1);
            }
        }
    }

    public string Serial => _instanceInfo.Serial;

    public DateTime Created => _instanceInfo.Created;

    public string Name => _instanceInfo.DisplayName(Component);

    public string Description => _instanceInfo.Description;

    public void Save(string name, string description)
    {
        _instanceInfo = InstanceInfo.Save(Component, _dataPath,
            string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? null : description.Trim());
    }

    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; }
}

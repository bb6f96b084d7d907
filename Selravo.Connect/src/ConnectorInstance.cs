/*
 * Holds this connector's persisted instance identity, loaded from the data path at construction.
 * Lifecycle events produced during that load stay in PendingLifecycleEvents until another
 * component clears them. If loading throws, the error is logged as critical and the process exits
 * with code 1.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Selravo.Core.Licensing;

namespace Selravo.Connect;

public sealed class ConnectorInstance
{
    private const string Component = "Connector";

    public ConnectorInstance(ILogger<ConnectorInstance> logger, string dataPath)
    {
        _dataPath = dataPath;

        try
        {
            _instanceInfo = InstanceInfo.Initialize(logger, Component, dataPath, out var lifecycleEvents);
            PendingLifecycleEvents = lifecycleEvents;
        }
        catch(Exception ex)
        {
            logger.LogCritical("{Component} failed to instance information: {Exception}", Component, ex.Message);

            Environment.Exit(1);

            throw;
        }
    }

    public string? Serial => _instanceInfo.Serial ;

    public DateTime Created => _instanceInfo.Created;

    /// <summary>
    /// A stored name equal to Connector after trimming shows as Connect; otherwise DisplayName
    /// decides, given Connect.
    /// </summary>
    public string Name =>
        string.Equals(_instanceInfo.Name?.Trim(), Component, StringComparison.Ordinal)
            ? "Connect"
            : _instanceInfo.DisplayName("Connect");

    public string Description => _instanceInfo.Description;

    public void Save(string name, string description)
    {
        // Blank inputs are saved as null, and other inputs are trimmed.
        _instanceInfo = InstanceInfo.Save(Component, _dataPath, string.IsNullOrWhiteSpace(name) ? null : name.Trim(), string.IsNullOrWhiteSpace(description) ? null : description.Trim());
    }

    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; set; }

    private InstanceInfo _instanceInfo;

    private readonly string _dataPath;
}

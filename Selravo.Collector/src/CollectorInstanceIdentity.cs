/*
 * Reads this collector's identity once through InstanceInfo.Initialize over the data path, then
 * serves serial, creation time, name and description from that cached InstanceInfo; Save writes
 * new values and swaps the cache.
 */
using System;
using System.Collections.Generic;
using Selravo.Core.Licensing;

namespace Selravo.Collector;

public sealed class CollectorInstanceIdentity
{
    private const string Component = "Collector";

    private readonly string _dataPath;
    /// <summary>
    /// Not readonly because Save replaces it with the InstanceInfo the save returns, so later reads
    /// show the saved values.
    /// </summary>
    private InstanceInfo _instanceInfo;

    /// <summary>
    /// Lifecycle entries that could not be delivered when the identity was read.
    /// </summary>
    public IReadOnlyList<InstanceLifecycleEvent> PendingLifecycleEvents { get; }

    public CollectorInstanceIdentity(
        Microsoft.Extensions.Logging.ILogger<CollectorInstanceIdentity> logger,
        string dataPath)
    {
        _dataPath = dataPath;
        _instanceInfo = Selravo.Core.Licensing.InstanceInfo.Initialize(
            logger,
            Component,
            dataPath,
            out var pendingLifecycleEvents);

        PendingLifecycleEvents = pendingLifecycleEvents;
    }

    public string Serial => _instanceInfo.Serial;

    public DateTime Created => _instanceInfo.Created;

    public string Name => _instanceInfo.DisplayName(Component);

    public string? Description => _instanceInfo.Description;

    public void Save(string? name, string? description)
    {
        // Both values pass through Normalize first, so blank input is saved as null.
        _instanceInfo = Selravo.Core.Licensing.InstanceInfo.Save(Component, _dataPath, Normalize(name), Normalize(description));
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

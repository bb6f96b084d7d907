namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Re-attach key for a node session. A fresh id is generated per instance unless one is
/// supplied; it is never a SignalR <c>ConnectionId</c>.
/// </summary>
public sealed class AtlasSessionId
{
    /// <summary>
    /// Every default-constructed instance gets a new random Guid, so two instances never compare by
    /// shared value unless one is supplied.
    /// </summary>
    public AtlasSessionId() : this(System.Guid.NewGuid()) { }

    internal AtlasSessionId(System.Guid value) => Value = value;

    public System.Guid Value { get; private set; }

    internal void OverrideForTesting(System.Guid value) => Value = value;
}

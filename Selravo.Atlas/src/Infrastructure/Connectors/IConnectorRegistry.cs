using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

public interface IConnectorRegistry
{
    void Register(string connectionId, ConnectorAdvertisement advertisement);
    void Unregister(string connectionId);
    /// <summary>
    /// False when no registered connector serves the path; route is then unspecified.
    /// </summary>
    bool TryResolve(string bindingPath, out ConnectorRoute route);
    IReadOnlyCollection<RegisteredConnector> Snapshot();

    /// <summary>
    /// Also returns the binding path that won the match. The default
    /// implementation reports the path as passed in.
    /// </summary>
    public bool TryResolve(string bindingPath, out ConnectorRoute route, out string resolvedBindingPath)
    {
        // Implementations that rewrite or alias paths should override this so callers learn which
        // path actually matched.
        resolvedBindingPath = bindingPath;
        return TryResolve(bindingPath, out route);
    }

    /// <summary>
    /// Collisions detected by the registry: aliases that two or more connectors claim.
    /// The default implementation reports none.
    /// </summary>
    IReadOnlyCollection<AliasCollision> AliasCollisions() => Array.Empty<AliasCollision>();
}

/// <summary>
/// One (alias, holder, challenger, time) row recorded when two connectors
/// advertised the same alias.
/// </summary>
public sealed record AliasCollision(
    string Alias,
    string HoldingConnectorId,
    string HoldingConnectionId,
    string HoldingDatasourceId,
    string ShadowedConnectorId,
    string ShadowedConnectionId,
    string ShadowedDatasourceId,
    DateTimeOffset DetectedAt);

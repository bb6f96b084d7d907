/*
 * The route IConnectorRegistry.TryResolve yields for a binding path, with its parameters.
 */
namespace Selravo.Atlas.Infrastructure.Connectors;

public sealed record ConnectorRoute(
    string ConnectionId,
    string ConnectorId,
    string DatasourceId,
    IReadOnlyDictionary<string, string> Parameters);

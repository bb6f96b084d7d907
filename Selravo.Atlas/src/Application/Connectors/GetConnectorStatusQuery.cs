using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Connectors;

/// <summary>
/// Query to get the status of all registered connectors.
/// </summary>
public sealed record GetConnectorStatusQuery() : IQuery<IReadOnlyList<ConnectorStatusEntry>>;

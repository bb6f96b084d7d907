/*
 * Contract for a model-catalog supplier that also describes where it fetches from.
 */
using Selravo.Core.Agent;

namespace Selravo.Core.Agent.Providers;

public interface IGageCatalogSource
{
    string Description { get; }

    Task<GageModelCatalog> FetchAsync(CancellationToken ct);
}

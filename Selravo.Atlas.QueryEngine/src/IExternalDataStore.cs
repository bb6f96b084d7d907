using System.Threading.Channels;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine
{
    /// <summary>
    /// Abstraction over external data sources for synthetic bindings.
    /// </summary>
    public interface IExternalDataStore
    {
        /// <summary>
        /// Get rows for a pushdown range query.
        /// </summary>
        ValueTask<StoreRangeResult> GetRangeAsync(
            string bindingPath,
            PushdownRequest request,
            CompoundTypeDescriptor compoundType,
            CancellationToken ct = default);

        /// <summary>
        /// Get a tabular rowset.
        /// </summary>
        ValueTask<ConnectorRangeResponse> GetRowsetAsync(
            string bindingPath,
            PushdownRequest request,
            CancellationToken ct = default);
    }
}

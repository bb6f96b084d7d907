/*
 * Supplies an external data store whose two lookups ignore their arguments and return
 * already-completed results holding no values or rows and an empty residual. Callers can run
 * queries without any external source wired in.
 */
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine;

/// <summary>
/// No-op external data store: no range, no rowset.
/// </summary>
public sealed class NullExternalDataStore : IExternalDataStore
{
    /// <summary>
    /// This is a shared instance: the class keeps no state, so one object can serve every caller.
    /// </summary>
    public static readonly NullExternalDataStore Instance = new();

    public ValueTask<StoreRangeResult> GetRangeAsync(
        string bindingPath,
        PushdownRequest request,
        CompoundTypeDescriptor compoundType,
        CancellationToken ct = default)
        => ValueTask.FromResult(new StoreRangeResult(
            Array.Empty<CompoundValue>(),
            PushdownResidual.Empty));

    public ValueTask<ConnectorRangeResponse> GetRowsetAsync(
        string bindingPath,
        PushdownRequest request,
        CancellationToken ct = default)
        => ValueTask.FromResult(new ConnectorRangeResponse(
            new CompoundRowSet(0, Array.Empty<Shared.Ingestion.Column>()),
            PushdownResidual.Empty));
}

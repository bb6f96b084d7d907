using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine;

/// <summary>
/// Result of a store range query: values + residual.
/// </summary>
public sealed record StoreRangeResult(
    IReadOnlyList<CompoundValue> Values,
    PushdownResidual Residual);

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;
using ExecutionContext = Selravo.Atlas.QueryEngine.Execution.ExecutionContext;

namespace Selravo.Atlas.QueryEngine
{
    /// <summary>
    /// Resolves property values from a point-in-time world.
    /// </summary>
    public interface IPropertyRetrievalService
    {
        /// <summary>
        /// Get the value of a property at a specific timestamp.
        /// </summary>
        ValueTask<object?> ResolveAtAsync(int entityId, int componentId,
            long timestamp, CancellationToken ct = default,
            Execution.ExecutionContext? executionContext = null);

        /// <summary>
        /// Get a range of rows for the given pushdown request.
        /// </summary>
        ValueTask<RangeRetrievalResult> ResolveRangeAsync(
            int entityId, int componentId,
            PushdownRequest request, CancellationToken ct = default);
    }

    public interface IPropertyRetrievalServiceFactory
    {
        /// <summary>
        /// Each call ties a retrieval service to the given World; the function registry is optional
        /// and defaults to null, so callers without custom functions may leave it out.
        /// </summary>
        IPropertyRetrievalService Create(World world, IFunctionRegistry? functionRegistry = null);
    }
}

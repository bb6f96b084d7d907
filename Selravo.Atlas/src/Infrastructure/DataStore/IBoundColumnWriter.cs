using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.DataStore;

/// <summary>
/// Column writer for connector-bound compound properties (div-wp2-catchup
/// §4–§5, p1-durable-plane §2). Implemented in Atlas.Core.Streams so the
/// operational logic (retention trimming, scope notices, canary probe)
/// lives in Atlas proper; consumed by AtlasConnectorSubscriptionReceiver
/// through this seam in Selravo.Atlas.DataPlane.
///
/// Every write — row or stream shaped — lands (upserts into) the durable
/// value table (TDC_Data/Data_on_*/value-*, p1-durable-plane §5.1) and
/// additionally through the retention-capped supplement store for the
/// bounded bootstrap window.
/// </summary>
public interface IBoundColumnWriter
{
    /// <summary>
    /// Write a row-shape emit carrying <paramref name="asOfT"/> under the
    /// table's column header — one row per tick/change observation, latest
    /// winning at asOf.
    /// </summary>
    void Write(BoundPropertyDescriptor descriptor, CompoundRowSet rows, long asOfT);
}

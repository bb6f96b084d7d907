/*
 * Receives pushed subscription output: row sets with an emit kind and an as-of time, status
 * changes with an optional reason, and watermarks.
 */
using System;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Abstractions
{
    public interface ISubscriptionSink
    {
        void OnRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT);

        void OnStatus(Guid subscriptionId, SubscriptionStatus status, string? reason);

        void OnWatermark(Guid subscriptionId, long watermarkT);
    }
}

/*
 * Contract for a connector's data source: describe its datasources, answer range queries, and
 * manage push subscriptions whose output goes to an attached sink.
 */
using System;
using System.Collections.Generic;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Abstractions
{
    public interface IDatasource
    {
        IReadOnlyList<DatasourceDescriptor> Describe();

        ConnectorRangeResponse GetRange(ConnectorRangeRequest request);

        void AttachSink(ISubscriptionSink sink);

        IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests);

        void Unsubscribe(IReadOnlyList<Guid> subscriptionIds);
    }
}

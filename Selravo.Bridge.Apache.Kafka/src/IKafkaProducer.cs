namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Produces a batch of records to Kafka. The seam between the bridge egress and
/// the client library: <see cref="ConfluentKafkaProducer"/> is the production
/// implementation.
/// </summary>
internal
interface IKafkaProducer : IAsyncDisposable
    {
    /// <summary>
    /// Send <paramref name="messages"/> and flush; completes once every record has
    /// been delivered or failed. The record key drives partitioning.
    /// </summary>
    Task ProduceAsync (KafkaConnectionSettings connection, IReadOnlyList<KafkaMessage> messages, CancellationToken ct);
    }

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// One outbound Kafka record - the destination and the payload to send there. Defined
/// explicitly (rather than reusing a producer-library type like Confluent.Kafka's
/// `Message&lt;TKey, TValue&gt;`) so the writer's seam stays a three-field record and
/// production / Fake share no provider type.
/// </summary>
/// <param name="Topic">Destination topic.</param>
/// <param name="Key">Optional record key (null means "no key"; partitioner falls back to round-robin).</param>
/// <param name="Payload">JSON payload bytes.</param>
internal readonly record struct KafkaMessage(string Topic, string? Key, byte[] Payload);

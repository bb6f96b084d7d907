using System.Buffers;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// A JSON array of row objects.
/// </summary>
public sealed class JsonArrayBodyFormatter : IHttpBodyFormatter
{
    public string ContentType => "application/json";

    public byte[] Format(EgressBatch batch, IReadOnlyList<EgressRow> rows, HttpEgressSubscriptionOptions subscription)
    {
        // Sized hint only: the buffer grows as needed.
        var writer = new ArrayBufferWriter<byte>(256 * Math.Max(rows.Count, 1));
        writer.Write("["u8);
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0) writer.Write(","u8);
            // Each row carries its own instance URI, falling back to the subscription's.
            var instanceUri = rows[i].InstanceUri ?? batch.Subscription.InstanceUri;
            writer.Write(EgressJsonPayload.ToJson(rows[i], batch, instanceUri));
        }
        writer.Write("]"u8);
        // Copies out so the returned array does not share the writer's buffer.
        return writer.WrittenSpan.ToArray();
    }
}

/// <summary>
/// NDJSON — one row object per line, sent as <c>application/x-ndjson</c>.
/// </summary>
public sealed class JsonLinesBodyFormatter : IHttpBodyFormatter
{
    public string ContentType => "application/x-ndjson";

    public byte[] Format(EgressBatch batch, IReadOnlyList<EgressRow> rows, HttpEgressSubscriptionOptions subscription)
    {
        var writer = new ArrayBufferWriter<byte>(256 * Math.Max(rows.Count, 1)); // sized hint only — see JsonArrayBodyFormatter
        foreach (var row in rows)
        {
            var instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
            writer.Write(EgressJsonPayload.ToJson(row, batch, instanceUri));
            // Every row ends with a newline, including the last; no rows give an empty body.
            writer.Write("\n"u8);
        }
        return writer.WrittenSpan.ToArray();
    }
}

using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>Serialises a set of rows into an HTTP request body.</summary>
public interface IHttpBodyFormatter
{
    string ContentType { get; }

    /// <summary>
    /// Each row of rows must belong to batch; batch supplies metadata and fallback instance URI.
    /// </summary>
    byte[] Format(EgressBatch batch, IReadOnlyList<EgressRow> rows, HttpEgressSubscriptionOptions subscription);
}

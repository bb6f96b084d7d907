using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Sends one already-normalized request to a resolved upstream. The body has
/// been translated to the provider's wire format and the model swapped to the
/// provider's real model name; this service only handles transport.
/// </summary>
public interface IGageUpstream
{
    /// <summary>
    /// Streams one upstream request as raw Server-Sent Events: one
    /// <see cref="GageSseChunk"/> per complete <c>data:</c> line (frame), in wire
    /// order, with its <c>event:</c> line when present. Nothing is buffered or
    /// re-framed — every upstream frame reaches the consumer as its own chunk, so
    /// a multi-event response such as Anthropic's keeps all of its events (the
    /// gateway joins chunks back together with blank-line separators for callers).
    /// </summary>
    /// <exception cref="GageUpstreamException">
    /// Transport failure or a non-success HTTP status, raised when the returned
    /// sequence is consumed.
    /// </exception>
    IAsyncEnumerable<GageSseChunk> StreamAsync(
        GageUpstreamRequest request,
        CancellationToken ct);

    /// <summary>
    /// Sends one request and returns the complete buffered response body.
    /// </summary>
    /// <exception cref="GageUpstreamException">
    /// Transport failure or a non-success HTTP status.
    /// </exception>
    Task<string> SendAsync(GageUpstreamRequest request, CancellationToken ct);
}

/// <summary>One normalized request ready for an upstream.</summary>
public sealed record GageUpstreamRequest(
    GageProvider Provider,
    string RealModel,
    string Body);

/// <summary>
/// One complete Server-Sent Event exactly as the upstream sent it: the
/// <c>event:</c> name — present for Anthropic-wire streams, absent for
/// OpenAI-wire ones — and the raw <c>data:</c> payload. Frames stream through
/// unbuffered and in wire order, so consumers see the same event sequence the
/// upstream emitted (Anthropic's <c>message_start</c> → deltas →
/// <c>message_stop</c> included).
/// </summary>
public sealed record GageSseChunk(string? EventName, string Data);

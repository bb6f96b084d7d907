namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Abstraction over the upstream LLM transport. Lets us host an in-process fake
/// for tests without standing up a real HTTP listener on the upstream side.
/// </summary>
public interface IGageUpstream
{
	/// <summary>
	/// Starts a streaming SSE connection to the upstream. The returned enumerable
	/// yields parsed SSE chunks as they arrive.
	/// </summary>
	/// <param name="request">The forwardable request.</param>
	/// <param name="ct">Cancellation token; cancels on client disconnect.</param>
	/// <returns>An async stream of SSE chunks.</returns>
	IAsyncEnumerable<GageSseChunk> StreamAsync(GageUpstreamRequest request, CancellationToken ct);

	/// <summary>
	/// Issues a non-streaming request.
	/// </summary>
	/// <param name="request">The forwardable request.</param>
	/// <param name="ct">Cancellation token.</param>
	/// <returns>The upstream's complete response body.</returns>
	Task<string> SendAsync(GageUpstreamRequest request, CancellationToken ct);
}

using Microsoft.Extensions.AI;

namespace Selravo.Collector.Infrastructure.Mcp;

/// <summary>
/// Rethrow-into-error wrapper for an <see cref="AIFunction"/> the collector MCP endpoint exposes.
/// The collectors tools are THIN: each reuses the generated collector API client and, on a non-2xx
/// status, throws an API exception (carrying the status code + the response body). This wrapper sits
/// between the captured tool AIFunction and the SDK's <c>McpServerTool.Create</c>
/// and converts a non-cancellation exception into a tagged
/// string result so the agent sees the actual collector API error text as the tool result (the SDK's
/// default behavior swallows the inner exception detail into a generic "(An error occurred invoking
/// 'toolname'.)" string for the LLM) while still propagating <see cref="OperationCanceledException"/> cleanly so
/// client disconnect cancels the agent-driven tool call. <see cref="Wrap"/> takes the inner AIFunction and
/// returns the wrapping AIFunction the production code passes to <c>McpServerTool.Create</c>.
/// </summary>
/// <param name="inner">The inner <see cref="AIFunction"/> the wrapper observes (its InnerFunction
/// property is the SDK's <see cref="DelegatingAIFunction"/> contract; the <see cref="Wrap"/> factory is
/// what production code calls before handing the result to <c>McpServerTool.Create</c>).</param>
internal sealed class McpErrorSurfacingWrapper (AIFunction inner) : DelegatingAIFunction (inner)
{
	/// <summary>
	/// Wraps one <see cref="AIFunction"/> invocation: cancellation propagates cleanly; everything else
	/// becomes a tagged string result the agent reads as the collectors actual error text (the SDK's
	/// default behavior swallows it into a generic "(An error occurred invoking 'toolname'.)" string;
	/// the wrapper turns that into something the agent diagnosis can name).
	/// </summary>
	/// <remarks>
	/// The catch intentionally swallows every non-cancellation exception (ApiException, IOException,
	/// serializer errors, etc.) because surfacing the collectors actual error through the wrapped string is the
	/// operator visibility goal.
	/// </remarks>
	protected override async ValueTask<object?> InvokeCoreAsync (AIFunctionArguments arguments, CancellationToken cancellationToken)
	{
		try
		{
			// Successful results pass through unchanged; only failures are rewritten.
			return await InnerFunction.InvokeAsync (arguments, cancellationToken).ConfigureAwait (false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Rethrown only when this call's token was cancelled; an OperationCanceledException
			// from an inner timeout falls to the catch below and becomes a result string.
			throw;
		}
		catch (Exception ex)
		{
			// Example: "[tool 'get_tags' failed] ApiException: Not Found". Only the type name and
			// message are kept, not the stack trace.
			return $"[tool '{Name}' failed] {ex.GetType().Name}: {ex.Message}";
		}
	}

	/// <summary>
	/// Returns the wrapper applied to <paramref name="inner"/> with the SDK's delegating semantics
	/// unchanged. Production code calls this before handing the result to <c>McpServerTool.Create</c>.
	/// </summary>
	public static AIFunction Wrap (AIFunction inner) => new McpErrorSurfacingWrapper (inner);
}

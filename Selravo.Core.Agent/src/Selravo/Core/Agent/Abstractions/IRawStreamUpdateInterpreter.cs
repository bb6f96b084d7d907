namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Inspects a raw <see cref="IChatClient"/> streaming update for information that
/// <see cref="ChatResponseUpdate"/> itself does not surface — for example tool calls that a
/// client resolves server-side — and reports it in a provider-neutral form.
/// </summary>
/// <remarks>
/// Models without a specialised implementation degrade to "no extra visibility" rather than
/// failing. Content that is not in an understood shape is reported as "not found".
/// </remarks>
public interface IRawStreamUpdateInterpreter
{
    /// <summary>
    /// Returns the provider-announced start of a server-side tool call contained in
    /// <paramref name="rawRepresentation"/>.
    /// Returns <c>null</c> when <paramref name="rawRepresentation"/> does not contain one,
    /// or is not the shape this implementation understands.
    /// </summary>
    PendingToolCall? TryGetPendingToolCall(object? rawRepresentation);

    /// <summary>
    /// Returns the streamed argument fragment of a server-side tool call contained in
    /// <paramref name="rawRepresentation"/>.
    /// Returns <c>null</c> when <paramref name="rawRepresentation"/> does not contain one,
    /// or is not the shape this implementation understands.
    /// </summary>
    /// <remarks>
    /// Fragments that follow a <see cref="PendingToolCall"/> surface here, so a caller can fold
    /// them back together on its own. The default implementation reports none.
    /// </remarks>
    public ToolCallArgumentDelta? TryGetToolCallArgumentDelta(object? rawRepresentation) => null;
}

/// <summary>
/// A provider-announced start of a server-side tool call, recovered from raw stream metadata.
/// </summary>
/// <param name="Name">The provider's tool name (for example <c>web_search</c>).</param>
/// <param name="CallId">The provider's per-call identifier (for example <c>tool_123</c>); empty when absent.</param>
public readonly record struct PendingToolCall(string Name, string CallId)
{
    /// <summary>
    /// The position of this call's block in the stream, where the provider reports one. Optional
    /// because not every provider correlates a metadata event and its deltas by index.
    /// </summary>
    public long BlockIndex { get; init; }
}

/// <summary>
/// A streamed argument fragment of a known server-side tool call, recovered from raw stream metadata.
/// </summary>
/// <param name="BlockIndex">The block the fragment belongs to — the same index <see cref="PendingToolCall.BlockIndex"/> reports.</param>
/// <param name="PartialJson">The fragment as the provider delivered it — partial JSON text, not a decoded value.</param>
public readonly record struct ToolCallArgumentDelta(long BlockIndex, string PartialJson)
{
}

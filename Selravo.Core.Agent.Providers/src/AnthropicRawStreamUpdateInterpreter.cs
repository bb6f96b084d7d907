using Anthropic.Models.Messages;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Anthropic-specific mapping from raw stream update to tool progress metadata. Handles the
/// Anthropic SDK's <see cref="RawMessageStreamEvent"/> shape, which is what Microsoft.Extensions.AI.Anthropic
/// emits today. Provider-neutral parsing (e.g. <c>OpenAI.Chat.StreamingChatToolCallUpdate</c>) lives in
/// sibling interpreters registered the same way.
/// </summary>
public sealed class AnthropicRawStreamUpdateInterpreter : IRawStreamUpdateInterpreter
{
    public PendingToolCall? TryGetPendingToolCall(object rawRepresentation)
    {
        // Only updates whose raw payload is an Anthropic stream event are handled; anything else
        // returns null so another interpreter can try it.
        if (rawRepresentation is not ChatResponseUpdate { RawRepresentation: RawMessageStreamEvent raw })
        {
            return null;
        }

        if (!raw.TryPickContentBlockStart(out var contentBlockStart))
        {
            return null;
        }

        // A content block start that is text or thinking is not a tool call, so it yields nothing.
        if (contentBlockStart.ContentBlock.Value is not ToolUseBlock toolUse)
        {
            return null;
        }

        // BlockIndex lets later argument deltas, which carry only the index, be matched back to
        // this call.
        return new PendingToolCall(toolUse.Name, toolUse.ID) { BlockIndex = contentBlockStart.Index };
    }

    public ToolCallArgumentDelta? TryGetToolCallArgumentDelta(object rawRepresentation)
    {
        if (rawRepresentation is not ChatResponseUpdate { RawRepresentation: RawMessageStreamEvent raw })
        {
            return null;
        }

        if (!raw.TryPickContentBlockDelta(out var contentBlockDelta))
        {
            return null;
        }

        if (contentBlockDelta.Delta?.Value is not InputJsonDelta inputJsonDelta)
        {
            return null;
        }

        // A null partial fragment becomes empty so callers can always append without a null check.
        return new ToolCallArgumentDelta(contentBlockDelta.Index, inputJsonDelta.PartialJson ?? string.Empty);
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Models;

using SelravoCoreAgentAbstractions = Selravo.Core.Agent.Abstractions;

using System;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Normalizes agent stream updates into the wire-neutral <c>StreamEvent</c> protocol, shared by
/// the blocking SSE path and the async-task driver. Keeping this in one place is what keeps the
/// <c>/chat/stream</c> and <c>/tasks/{id}/stream</c> event shapes from drifting apart. Renderers
/// must treat the event types as an extensible union and ignore ones they do not understand - a
/// provider that surfaces a new content kind (#1237) must fall through, not spin.
/// </summary>
internal static class StreamEventProcessor
{
    /// <summary>
    /// Argument fragments are buffered per call and sent once at least 32 characters have built up,
    /// so tiny provider deltas do not each become an event. The remainder is sent when the
    /// completed call arrives.
    /// </summary>
    private const int ArgumentDeltaCoalesceThreshold = 32;

    /// <summary>
    /// The shared cap-exhaustion warning, also consumed verbatim by the web UI, whose classifier
    /// renders this exact text as the dashed cap-exhaustion bubble (app#341): keep the two in
    /// sync. The count follows the bracket as " (N rounds)" when the cap is configured.
    /// </summary>
    internal const string RoundCapMarker = "[Stopped at the tool-round cap";

    internal static string RoundCapNotice(int? maxToolRounds)
    {
        // Zero, negative or null caps omit the count, giving just the marker followed by the colon
        // text. A cap of 3 gives "[Stopped at the tool-round cap (3 rounds): ...".
        string roundCount = maxToolRounds is > 0 ? $" ({maxToolRounds} rounds)" : "";
        return RoundCapMarker + roundCount +
            ": the last requested tool call was NOT executed and this answer may be incomplete. " +
            "Everything before this point did run, and any writes it made are committed. " +
            "Before continuing, verify the current state with read tools; do not repeat writes " +
            "that already happened.]";
    }

    internal static async Task<string> ProcessAsync(
        ChatClientAgent agent,
        AgentThread thread,
        Func<string, CancellationToken, ValueTask> emit,
        Options options,
        CancellationToken ct)
    {
        // The model sees the thread without reasoning blocks, but the thread itself keeps them;
        // rounds are appended to the unfiltered thread below.
        List<ChatMessage> modelInput = BuildModelInput(thread.Messages);

        StringBuilder currentText = new StringBuilder();
        List<AIContent> reasoningContents = new List<AIContent>();
        List<AIContent> assistantContents = new List<AIContent>();
        List<AIContent> toolResultContents = new List<AIContent>();
        List<string> pendingToolCallIds = new List<string>();
        Dictionary<string, string> toolCallNames = new Dictionary<string, string>();
        bool completedToolRound = false;

        HashSet<string> announcedPendingCallIds = new HashSet<string>();
        Dictionary<long, string> blockIndexToCallId = new Dictionary<long, string>();
        Dictionary<string, StringBuilder> argumentDeltaBuffers = new Dictionary<string, StringBuilder>();

        // Per-run output cap for this streaming stage only; it does not touch the agent's default
        // options.
        ChatClientAgentRunOptions streamStageOptions = new ChatClientAgentRunOptions(
            new ChatOptions { MaxOutputTokens = 64000 });
        await using (IAsyncEnumerator<AgentResponseUpdate> enumerator = agent
            .RunStreamingAsync(modelInput, session: null, options: streamStageOptions, ct)
            .GetAsyncEnumerator(default(CancellationToken)))
        {
            while (await enumerator.MoveNextAsync())
            {
                AgentResponseUpdate update = enumerator.Current;

                // Provider-neutral pending-call observation, before the FunctionCallContent
                // handling: the provider knows a call is mid-stream (block open, not yet a
                // completed FCC). #835: raw-representation inspection lives in the interpreter,
                // never in this runtime code.
                SelravoCoreAgentAbstractions.PendingToolCall? pending = options.Interpreter?.TryGetPendingToolCall(update.RawRepresentation);
                if (pending != null)
                {
                    SelravoCoreAgentAbstractions.PendingToolCall p = pending.Value;
                    // Later argument deltas carry only the block index, so this map is the only
                    // way to attach them to a call id. Deltas for an unmapped index are dropped.
                    blockIndexToCallId[p.BlockIndex] = p.CallId;
                    // A provider can report the same open block on several updates; the set makes
                    // "tool_call_pending" fire once per call id.
                    if (announcedPendingCallIds.Add(p.CallId))
                    {
                        await emit(Serialize(new
                        {
                            type = "tool_call_pending",
                            toolName = p.Name,
                            toolCallId = p.CallId,
                            threadId = options.ThreadId
                        }), ct);
                    }
                }

                SelravoCoreAgentAbstractions.ToolCallArgumentDelta? argDelta = options.Interpreter?.TryGetToolCallArgumentDelta(update.RawRepresentation);
                if (argDelta != null)
                {
                    SelravoCoreAgentAbstractions.ToolCallArgumentDelta argumentDelta = argDelta.Value;
                    if (blockIndexToCallId.TryGetValue(argumentDelta.BlockIndex, out string? callId))
                    {
                        if (!argumentDeltaBuffers.TryGetValue(callId, out StringBuilder? buffer))
                        {
                            buffer = new StringBuilder();
                            argumentDeltaBuffers[callId] = buffer;
                        }
                        buffer.Append(argumentDelta.PartialJson);
                        if (buffer.Length >= ArgumentDeltaCoalesceThreshold)
                        {
                            await emit(Serialize(new
                            {
                                type = "tool_call_delta",
                                toolCallId = callId,
                                argumentsDelta = buffer.ToString(),
                                threadId = options.ThreadId
                            }), ct);
                            buffer.Clear();
                        }
                    }
                }

                foreach (AIContent content in update.Contents)
                {
                    if (content is FunctionCallContent functionCall)
                    {
                        // Flush any buffered argument tail below the threshold before "tool_call",
                        // so clients get every fragment before the final args.
                        if (argumentDeltaBuffers.TryGetValue(functionCall.CallId, out StringBuilder? pendingBuffer) && pendingBuffer.Length > 0)
                        {
                            await emit(Serialize(new
                            {
                                type = "tool_call_delta",
                                toolCallId = functionCall.CallId,
                                argumentsDelta = pendingBuffer.ToString(),
                                threadId = options.ThreadId
                            }), ct);
                            pendingBuffer.Clear();
                        }

                        pendingToolCallIds.Add(functionCall.CallId);
                        toolCallNames[functionCall.CallId] = functionCall.Name;
                        assistantContents.Add(functionCall);
                        // A new call starts a fresh round, so no segment break is owed until that
                        // round completes.
                        completedToolRound = false;
                        await emit(Serialize(new
                        {
                            type = "tool_call",
                            toolName = functionCall.Name,
                            toolCallId = functionCall.CallId,
                            threadId = options.ThreadId,
                            args = (functionCall.Arguments != null) ? JsonSerializer.Serialize(functionCall.Arguments) : null
                        }), ct);
                    }
                    else if (content is TextReasoningContent reasoningContent)
                    {
                        reasoningContents.Add(reasoningContent);
                        string? reasoningText = reasoningContent.Text;
                        if (reasoningText != null && reasoningText.Length > 0)
                        {
                            await emit(Serialize(new
                            {
                                type = "thinking",
                                content = reasoningText,
                                threadId = options.ThreadId
                            }), ct);
                        }
                    }
                    else if (content is FunctionResultContent functionResult)
                    {
                        pendingToolCallIds.Remove(functionResult.CallId);
                        toolResultContents.Add(functionResult);
                        await emit(Serialize(new
                        {
                            type = "tool_result",
                            toolName = (toolCallNames.GetValueOrDefault(functionResult.CallId, functionResult.CallId)),
                            toolCallId = functionResult.CallId,
                            threadId = options.ThreadId,
                            result = functionResult.Result?.ToString()
                        }), ct);
                        // A round is flushed only once every call in it has a result, so the
                        // assistant message with the calls always lands before the matching Tool
                        // message.
                        if (pendingToolCallIds.Count == 0)
                        {
                            FlushRoundToThread(thread, currentText, reasoningContents, assistantContents, toolResultContents);
                            currentText.Clear();
                            reasoningContents.Clear();
                            assistantContents.Clear();
                            toolResultContents.Clear();
                            completedToolRound = true;
                        }
                    }
                }

                string? text = update.Text;
                if (text != null && text.Length > 0)
                {
                    // Text arriving while calls are still unanswered means the round ended without
                    // results. Empty results are emitted so every announced call is closed for
                    // clients before the text is shown.
                    if (pendingToolCallIds.Count > 0)
                    {
                        foreach (string pendingCallId in pendingToolCallIds)
                        {
                            toolResultContents.Add(new FunctionResultContent(pendingCallId, null));
                            await emit(Serialize(new
                            {
                                type = "tool_result",
                                toolName = (toolCallNames.GetValueOrDefault(pendingCallId, pendingCallId)),
                                toolCallId = pendingCallId,
                                threadId = options.ThreadId,
                                result = (string?)null
                            }), ct);
                        }
                        // An empty result is added to toolResultContents for each of these calls,
                        // so every call written to the thread here pairs with a result.
                        FlushRoundToThread(thread, currentText, reasoningContents, assistantContents, toolResultContents);
                        currentText.Clear();
                        reasoningContents.Clear();
                        assistantContents.Clear();
                        toolResultContents.Clear();
                        pendingToolCallIds.Clear();
                        completedToolRound = true;
                    }
                    // The break is emitted once, before the first text after a completed round, so
                    // renderers start a new bubble rather than appending to pre-tool text.
                    if (options.EmitSegmentBreaks && completedToolRound)
                    {
                        await emit(Serialize(new { type = "segment_break" }), ct);
                        completedToolRound = false;
                    }
                    // Text is kept for the round flush as well as streamed, so the persisted
                    // assistant message matches what clients displayed.
                    currentText.Append(text);
                    await emit(Serialize(new
                    {
                        type = "text",
                        content = text,
                        threadId = options.ThreadId
                    }), ct);
                }
            }
        }

        if (pendingToolCallIds.Count > 0)
        {
            // app#580: the round cap fired while tools are still pending (trivially
            // reachable at MaxToolRounds=1): synthesize notices so every call pairs
            // with a result, then emit the notice as the terminal assistant text and
            // persist it. Folded into the return so the JSON/task paths produce the
            // same final assistant message the SSE path emits via the text event.
            string notice = RoundCapNotice(options.MaxToolRounds);
            // Iterates a copy of the list, which is cleared right after. Each pending call gets
            // the notice as its result, so the persisted thread never holds a call without a
            // result.
            foreach (string? pendingCallId in pendingToolCallIds.ToList())
            {
                toolResultContents.Add(new FunctionResultContent(pendingCallId, notice));
                await emit(Serialize(new
                {
                    type = "tool_result",
                    toolName = toolCallNames.GetValueOrDefault(pendingCallId, pendingCallId),
                    toolCallId = pendingCallId,
                    threadId = options.ThreadId,
                    result = notice
                }), ct);
            }
            pendingToolCallIds.Clear();
            if (options.EmitSegmentBreaks)
            {
                await emit(Serialize(new { type = "segment_break" }), ct);
            }

            await emit(Serialize(new
            {
                type = "text",
                content = notice,
                threadId = options.ThreadId
            }), ct);

            // The round is flushed before the notice message, giving the order assistant calls,
            // tool results, then the notice as the last assistant message.
            FlushRoundToThread(thread, currentText, reasoningContents, assistantContents, toolResultContents);
            thread.AddMessage(new ChatMessage(ChatRole.Assistant, notice));
            string preamble = currentText.ToString();
            // Pre-tool text of "Done." becomes "Done.\n\n[Stopped ...]"; with no text, only the
            // notice is returned.
            return preamble.Length > 0 ? preamble + "\n\n" + notice : notice;
        }

        // Leftovers after the last flush, such as the final answer text, are saved as one
        // assistant message in the same reasoning, text, calls order as FlushRoundToThread.
        if (currentText.Length > 0 || assistantContents.Count > 0 || reasoningContents.Count > 0)
        {
            List<AIContent> orphanContents = new List<AIContent>();
            orphanContents.AddRange(reasoningContents);
            if (currentText.Length > 0)
            {
                orphanContents.Add(new TextContent(currentText.ToString()));
            }
            orphanContents.AddRange(assistantContents);
            if (orphanContents.Count > 0)
            {
                thread.AddMessage(new ChatMessage(ChatRole.Assistant, orphanContents));
            }
        }

        // Only text since the last flushed round is returned, not the whole turn's text.
        return currentText.ToString();
    }

    // Input reduction for the chat client: every Microsoft.Extensions.AI chat client
    // serializes TextReasoningContent to API-illegal wire blocks (type "thinking"/"text"),
    // so it must never reach a client. Reasoning stays in the thread store for
    // transcripts; reasoning-only messages are dropped outright, because an empty
    // message's Role serializes as a null wire role which OpenAI-compatible backends
    // reject. Pure content filter: never reorders or rewrites user
    // messages, keeping the transcript prefix-stable (anthropic-client#141).
    private static List<ChatMessage> BuildModelInput(IEnumerable<ChatMessage> threadMessages)
    {
        List<ChatMessage> modelInput = new List<ChatMessage>();
        foreach (ChatMessage message in threadMessages)
        {
            // Messages without reasoning pass through as the same instance; only messages that
            // hold reasoning are cloned.
            if (!message.Contents.Any(c => c is TextReasoningContent))
            {
                modelInput.Add(message);
                continue;
            }

            List<AIContent> kept = message.Contents.Where(c => c is not TextReasoningContent).ToList();
            if (kept.Count == 0)
            {
                continue;
            }

            ChatMessage filtered = message.Clone();
            // The clone gets a new list, so the stored thread message keeps its reasoning.
            filtered.Contents = kept;
            modelInput.Add(filtered);
        }

        return modelInput;
    }

    // The JSON session store keeps an in-memory AgentThread keyed by session id and
    // serialized per session (the per-session lock around the runner). AddMessage only
    // mutates that in-memory object, so without an explicit save the turn - user prompt,
    // assistant reply, tool calls - would be lost when the process restarts. Persist
    // after each turn when the store supports it (Cosmos mode saves per message itself).
    internal static async Task PersistIfJsonStoreAsync(SelravoCoreAgentAbstractions.IThreadStore? threadStore, AgentThread thread)
    {
        // Other store types are left alone; this does nothing when threadStore is null.
        if (threadStore is JsonThreadStore jsonStore)
        {
            await jsonStore.PersistThreadAsync(thread);
        }
    }

    private static void FlushRoundToThread(
        AgentThread thread,
        StringBuilder text,
        List<AIContent> reasoningContents,
        List<AIContent> assistantContents,
        List<AIContent> toolResultContents)
    {
        List<AIContent> assistantFlushContents = new List<AIContent>();
        // Reasoning goes first, then text, then calls, matching the order the model produced them
        // within a round.
        assistantFlushContents.AddRange(reasoningContents);
        if (text.Length > 0)
        {
            assistantFlushContents.Add(new TextContent(text.ToString()));
        }
        assistantFlushContents.AddRange(assistantContents);

        if (assistantFlushContents.Count > 0)
        {
            thread.AddMessage(new ChatMessage(ChatRole.Assistant, assistantFlushContents));
        }

        if (toolResultContents.Count > 0)
        {
            // The list is copied because the caller clears toolResultContents right after the
            // flush.
            thread.AddMessage(new ChatMessage(ChatRole.Tool, toolResultContents.ToList()));
        }
    }

    private static string Serialize(object value) => JsonSerializer.Serialize(value);

    internal sealed class Options
    {
        public string? ThreadId { get; init; }

        public bool EmitSegmentBreaks { get; init; } = true;

        public SelravoCoreAgentAbstractions.IRawStreamUpdateInterpreter? Interpreter { get; init; }

        // Client-side round cap, mirrored from the effective
        // ToolCallingClientOptions.MaxToolRounds. Used for the cap-exhaustion
        // notice's round count. Null when not configured.
        public int? MaxToolRounds { get; init; }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;
using Selravo.Core.Agent.Runtime;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Creates delegation tools that allow a parent agent to invoke sub-agents.
/// Each sub-agent gets its own thread (sharing the parent's conversation file)
/// and streams events through the parent's EventWriter.
/// </summary>
public static class DelegationToolFactory
{
    /// <summary>
    /// Create the DelegateTask tool bound to the given context and parent agent.
    /// Returns a single tool that dispatches to any available sub-agent by name.
    /// </summary>
    public static IList<AITool> CreateDelegationTools(DelegationContext context, string parentAgentId)
    {
        // The parent is excluded by name, case-insensitively, so an agent can never delegate to
        // itself through this tool.
        var availableAgents = context.AgentRegistry
            .GetAvailableAgents()
            .Where(a => !string.Equals(a.Name, parentAgentId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // With no other agents there is nothing to offer, so no tool is exposed rather than one
        // that always errors.
        if (availableAgents.Count == 0)
            return [];

        // The agent list is baked into the tool description at creation time; agents added later
        // are not offered until the tools are rebuilt.
        var agentSchemaLines = string.Join("\n",
            availableAgents.Select(a => $"- **{a.Name}**: {a.Description.Trim()}"));

        var delegateTool = AIFunctionFactory.Create(
            async (
                [Description("Name of the sub-agent to delegate to")] string agent,
                [Description("A clear description of the task for the sub-agent to perform")] string task,
                CancellationToken ct) =>
            {
                var normalizedName = agent.Trim();
                // Matching against the snapshot taken at creation keeps the model to the agents it
                // was shown, and the manifest's own casing of the name is passed on.
                var matchedManifest = availableAgents.FirstOrDefault(
                    a => string.Equals(a.Name, normalizedName, StringComparison.OrdinalIgnoreCase));

                if (matchedManifest is null)
                {
                    var available = string.Join(", ", availableAgents.Select(a => a.Name));
                    // Returned as text rather than thrown so the model can read the valid names
                    // and retry.
                    return $"Error: agent '{agent}' not found. Available agents: {available}";
                }

                return await ExecuteDelegationAsync(context, matchedManifest.Name, task, ct);
            },
            "DelegateTask",
            "Delegate a task to a specialist sub-agent. The sub-agent runs independently and returns its result.\r\n\r\nAvailable agents:\r\n" + agentSchemaLines);

        return [delegateTool];
    }

    private static async Task<string> ExecuteDelegationAsync(
        DelegationContext context,
        string agentName,
        string task,
        CancellationToken ct)
    {
        // The manifest is loaded again by name, so an agent removed since the tool was built
        // yields an error string instead of running.
        var manifest = context.AgentRegistry.LoadAgent(agentName);
        if (manifest is null)
            return $"Error: agent '{agentName}' not found in registry.";

        // "del-" plus the first 12 hex digits of a GUID gives a 16-character id, e.g.
        // "del-3f2a9c0b7d1e".
        var subThreadId = $"del-{Guid.NewGuid():N}"[..16];
        var instanceId = Guid.NewGuid().ToString("N")[..12];

        var sw = Stopwatch.StartNew();

        await context.EventWriter.WriteAsync(Serialize(new
        {
            type = "delegation_start",
            subThreadId,
            agentId = agentName,
            agentName = manifest.Name,
            instanceId,
            parentInstanceId = context.ParentInstanceId,
        }), ct);

        context.Logger?.LogDebug(
            "Delegation started: agent {AgentId}, sub-thread {SubThreadId}",
            agentName, subThreadId);

        Exception? delegationError = null;
        AgentThread? subThread = null;
        string endStatus;
        string resultText;
        try
        {
            try
            {
                // The sub-agent gets its own thread but the same event writer, so its stream shows
                // up inside the parent's output.
                var subAgent = await context.AgentFactory.CreateAgentAsync(manifest, context.Parameters, ct: ct);
                subThread = context.ThreadStore.GetOrCreateThread(subThreadId);
                subThread.AddMessage(new ChatMessage(ChatRole.User, task));

                var processorOptions = new StreamEventProcessor.Options
                {
                    ThreadId = subThreadId,
                    EmitSegmentBreaks = false,
                    Interpreter = context.Interpreter,
                    MaxToolRounds = manifest.EffectiveMaxToolRounds,
                };

                // Sub-agent events go to the parent's writer unchanged; segment breaks are
                // switched off for this nested stream.
                var result = await StreamEventProcessor.ProcessAsync(
                    subAgent,
                    subThread,
                    async (evt, token) => await context.EventWriter.WriteAsync(evt, token),
                    processorOptions,
                    ct);

                // max_tool_rounds is a safety cap, not a failure: the sub-agent ran until it
                // either finished or hit the cap, and either way its latest text flows back to
                // the parent. Surface the hit on the operator log so it reads as "needs a
                // higher cap".
                if (result.Contains("[Stopped at the tool-round cap", StringComparison.Ordinal))
                    context.Logger?.LogWarning(
                        "Delegation to {AgentId} (sub-thread {SubThreadId}) stopped at its tool-round cap of {MaxToolRounds}; partial result returned to the parent",
                        agentName, subThreadId, manifest.EffectiveMaxToolRounds);

                // An empty result still counts as completed; the placeholder text keeps the parent
                // from seeing a blank tool result.
                endStatus = "completed";
                resultText = string.IsNullOrEmpty(result)
                    ? "(Sub-agent completed without producing text output.)"
                    : result;
            }
            catch (Exception ex)
            {
                // The classifier decides whether the fault was a cancellation; either way the
                // exception becomes result text so the parent's tool call never throws.
                var classification = StreamFaultClassifier.Classify(ex, ct);
                delegationError = ex;
                if (classification.Outcome == StreamFaultClassifier.Outcome.ClientAbort)
                {
                    endStatus = "cancelled";
                    resultText = $"[sub-agent '{agentName}' cancelled]";
                }
                else
                {
                    endStatus = "failed";
                    resultText = $"[sub-agent '{agentName}' failed] {ex.Message}";
                }
            }
        }
        finally
        {
            // The sub-thread is persisted even after a failure or cancellation so the partial
            // conversation is kept; it is only null if agent creation threw.
            if (subThread is not null)
                await StreamEventProcessor.PersistIfJsonStoreAsync(context.ThreadStore, subThread);
        }

        sw.Stop();

        // Record the sub-agent in the session's instance list so all spawned agents
        // can be listed. Use CancellationToken.None so that recording still completes
        // even if the request was cancelled. Must not fail the delegation.
        try
        {
            var session = await context.SessionStore.GetSessionAsync(context.SessionId, CancellationToken.None);
            var parentInstance = session?.Instances.FirstOrDefault(i => i.InstanceId == context.ParentInstanceId);

            // When the parent instance was cancelled and removed from the session,
            // skip recording this delegation — it belongs to a closed instance.
            // Roll back the sub-thread so messages don't leak unrecorded.
            if (session is not null && parentInstance is null)
            {
                context.Logger?.LogInformation(
                    "Delegation to {AgentId} (sub-thread {SubThreadId}) not recorded: parent instance {ParentInstanceId} is no longer in session {SessionId}",
                    agentName, subThreadId, context.ParentInstanceId, context.SessionId);
                // Deleting here removes the just-persisted sub-thread, which otherwise would have
                // no instance record pointing at it.
                context.ThreadStore.DeleteThread(subThreadId);
            }
            else
            {
                await context.SessionStore.AddInstanceAsync(
                    context.SessionId,
                    new AgentInstanceRecord
                    {
                        InstanceId = instanceId,
                        AgentId = agentName,
                        Name = manifest.Name,
                        Description = manifest.Description,
                        Icon = manifest.Icon,
                        Color = manifest.Color,
                        ThreadId = subThreadId,
                        CreatedAt = DateTime.UtcNow,
                        // Nest the delegation under the parent instance that
                        // issued this tool call.
                        ParentInstanceId = context.ParentInstanceId,
                        // Mirror the parent's closed state: if the parent instance was
                        // closed, mark the delegation record closed too.
                        ClosedAt = parentInstance?.ClosedAt is not null ? DateTime.UtcNow : null,
                    },
                    CancellationToken.None);
            }
        }
        catch { /* instance recording is best-effort — must not fail the delegation */ }

        // Only real failures are logged as errors; a cancellation keeps its exception but logs at
        // debug level.
        if (delegationError is not null && endStatus == "failed")
        {
            context.Logger?.LogError(
                delegationError,
                "Delegation ended: agent {AgentId}, sub-thread {SubThreadId}, duration {DurationMs}ms, status {Status}",
                agentName, subThreadId, sw.ElapsedMilliseconds, endStatus);
        }
        else
        {
            context.Logger?.LogDebug(
                "Delegation ended: agent {AgentId}, sub-thread {SubThreadId}, duration {DurationMs}ms, status {Status}",
                agentName, subThreadId, sw.ElapsedMilliseconds, endStatus);
        }

        // The end event uses CancellationToken.None so clients always get a matching end for each
        // start, even when the request was cancelled.
        await context.EventWriter.WriteAsync(Serialize(new
        {
            type = "delegation_end",
            subThreadId,
            agentId = agentName,
            instanceId,
            parentInstanceId = context.ParentInstanceId,
            status = endStatus,
        }), CancellationToken.None);

        return resultText;
    }

    // ── Delegation tool helpers ─────────────────────────────────────────────

    private static string Serialize(object value) =>
        JsonSerializer.Serialize(value);
}

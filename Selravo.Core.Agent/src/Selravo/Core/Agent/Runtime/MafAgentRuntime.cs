using System.Diagnostics;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Microsoft Agent Framework chat-streaming runtime.
/// Resolves agent definitions from the registry, creates ChatClientAgent via factory,
/// and streams the resulting events.
/// </summary>
public class MafAgentRuntime : IAgentRuntime
{
    private const string Component = "Gage";

    private readonly IAgentFactory _agentFactory;
    private readonly IThreadStore _threadStore;
    private readonly ISessionStore _sessionStore;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IAgentExecutionContextSetter _executionContextSetter;
    private readonly ILogger<MafAgentRuntime> _logger;
    private readonly AgentResilienceOptions _resilienceOptions;
    private readonly IRawStreamUpdateInterpreter? _interpreter;

    public MafAgentRuntime(
        IAgentFactory agentFactory,
        IThreadStore threadStore,
        ISessionStore sessionStore,
        IAgentRegistry agentRegistry,
        IAgentExecutionContextSetter executionContextSetter,
        ILogger<MafAgentRuntime> logger,
        AgentResilienceOptions resilienceOptions,
        IRawStreamUpdateInterpreter? interpreter = null)
    {
        _agentFactory = agentFactory;
        _threadStore = threadStore;
        _sessionStore = sessionStore;
        _agentRegistry = agentRegistry;
        _executionContextSetter = executionContextSetter;
        _logger = logger;
        _resilienceOptions = resilienceOptions;
        _interpreter = interpreter;
    }

    public async IAsyncEnumerable<string> ProcessMessageAsync(
        AgentDefinition agentDefinition,
        string threadId,
        IList<AIContent> userContent,
        IDictionary<string, string>? parameters = null,
        List<string>? toolSpecs = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Resolve registered agent
        var agent = _agentRegistry.LoadAgent(agentDefinition.AgentId);
        if (agent == null)
        {
            _logger.LogError("{Component} agent '{AgentId}' not found in registry", Component, agentDefinition.AgentId);
            // An unknown agent ends the stream with a single error event. The execution context,
            // the thread and the watchdog are never touched.
            yield return JsonSerializer.Serialize(new
            {
                type = "error",
                code = "agent_not_found",
                message = $"Agent '{agentDefinition.AgentId}' is not available — it may have been removed or renamed. Try again.",
                threadId
            });
            yield break;
        }

        // Missing parameters become an empty dictionary, so the lookups below always return false
        // instead of throwing.
        var runtimeParams = parameters ?? new Dictionary<string, string>();

        _executionContextSetter.SetAgentName(agentDefinition.AgentId);
        _executionContextSetter.SetBranch(runtimeParams.TryGetValue("branch", out var b) ? b : null);

        // Extract session/instance IDs for delegation
        runtimeParams.TryGetValue("_sessionId", out var sessionId);
        runtimeParams.TryGetValue("_instanceId", out var instanceId);
        
        // Create scoped agent execution context
        _executionContextSetter.SetSessionId(sessionId);
        
        // Delegation tools need both IDs. If either one is missing or empty, the agent runs
        // without them and the channel stays single-writer.
        var hasDelegation = !string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(instanceId);

        _logger.LogDebug("Agent chat starting: agent={AgentId} model={ModelKey} thread={ThreadId} delegation={HasDelegation}",
            agentDefinition.AgentId, agentDefinition.ModelKey, threadId, hasDelegation);

        IList<AITool>? delegationTools = null;
        

        // Single reader keeps the pipeline events in one ordered stream. A delegation
        // run may produce events from parent AND child runs on concurrent threads, so
        // its writer must be multi-producer.
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = !hasDelegation
        });

        // Progress watchdog: touched by the pipeline writer on every produced event, so a
        // wedged provider makes the wait token below fire while normal (possibly long)
        // generations keep it alive. Disabled when RunIdleWatchdogInterval is null.
        var idleWatchdog = new RunIdleWatchdog(_resilienceOptions.RunIdleWatchdogInterval);

        try
        {
            var trackedWriter = idleWatchdog.Wrap(channel.Writer);

            if (hasDelegation)
            {
                var delegationContext = new DelegationContext
                {
                    EventWriter = trackedWriter,
                    AgentFactory = _agentFactory,
                    ThreadStore = _threadStore,
                    SessionStore = _sessionStore,
                    AgentRegistry = _agentRegistry,
                    SessionId = sessionId!,
                    ParentInstanceId = instanceId!,
                    Parameters = runtimeParams,
                    Logger = _logger,
                    Interpreter = _interpreter
                };

                delegationTools = DelegationToolFactory.CreateDelegationTools(
                    delegationContext, agentDefinition.AgentId);
            }

            ChatClientAgent? readyAgent = null;
            string? creationError = null;
            try
            {
                readyAgent = await _agentFactory.CreateAgentAsync(agent, runtimeParams, delegationTools, ct);
            }
            catch (Exception ex)
            {
                // Creation failures use the same classification as pipeline failures, so a client
                // cancellation yields no event while other failures yield one terminal error
                // event.
                creationError = ClassifyLogAndBuildErrorEvent(ex, ct, agentDefinition.AgentId, threadId);
            }
            // A null agent with no error means the caller cancelled during creation, so the stream
            // ends without an event. No thread message has been added yet, so nothing is
            // persisted.
            if (readyAgent is null)
            {
                if (creationError is not null)
                    yield return creationError;
                yield break;
            }

            // Detached pump: the agent-pipeline writes happen on their own task.
            // Cancellation only stops the pipeline; the pump writes a final error event
            // when applicable, runs the thread persistence and completes the channel, so
            // the loop below reads every queued event and nothing hangs.
            var thread = _threadStore.GetOrCreateThread(threadId);
            // The user message is added before the pump starts, so it is part of the history even
            // if the run later fails; the finally block in the pump persists it either way.
            thread.AddMessage(new ChatMessage(ChatRole.User, userContent));

            var processorOptions = new StreamEventProcessor.Options
            {
                EmitSegmentBreaks = true,
                Interpreter = _interpreter,
                MaxToolRounds = agent.EffectiveMaxToolRounds
            };
            var stopwatch = Stopwatch.StartNew();

            // The pump is started with CancellationToken.None so it always runs its finally block;
            // starting it with ct could skip persistence and channel completion.
            _ = Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        // The first Touch arms the idle deadline before any event exists, so a
                        // provider that never sends a single event is still cut off after one
                        // interval.
                        idleWatchdog.Touch();
                        // Wait-phase protection: caller cancellation and the idle watchdog
                        // cancel the pipeline read.
                        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct, idleWatchdog.Token);

                        // Record every event for the finish diagnostic even though they are
                        // forwarded as opaque strings (no channel consumer changes).
                        var eventTypes = new List<string>();
                        // Events recorded in eventTypes are only for the finish log; an event that
                        // is not JSON or has no "type" is still forwarded, just not counted.
                        var finalText = await StreamEventProcessor.ProcessAsync(
                            readyAgent,
                            thread,
                            async (evt, token) =>
                            {
                                try
                                {
                                    using var doc = JsonDocument.Parse(evt);
                                    if (doc.RootElement.TryGetProperty("type", out var t))
                                        eventTypes.Add(t.GetString() ?? "?");
                                }
                                catch { /* not JSON — ignore */ }
                                await trackedWriter.WriteAsync(evt, token);
                            },
                            processorOptions,
                            waitCts.Token);
                        _logger.LogDebug("Agent chat streaming finished: agent={AgentId} thread={ThreadId} elapsedMs={ElapsedMs} events={EventCount} eventTypes=[{EventTypes}] finalTextLength={FinalTextLength}",
                            agentDefinition.AgentId, threadId, stopwatch.ElapsedMilliseconds, eventTypes.Count, string.Join(",", eventTypes), finalText.Length);
                    }
                    catch (Exception ex)
                    {
                        var errorEvent = ClassifyLogAndBuildErrorEvent(ex, ct, agentDefinition.AgentId, threadId);
                        if (errorEvent is not null)
                            await channel.Writer.WriteAsync(errorEvent, CancellationToken.None);
                    }
                }
                finally
                {
                    try
                    {
                        // A persistence failure is only logged, so the channel is still completed
                        // and the caller is not left waiting.
                        await StreamEventProcessor.PersistIfJsonStoreAsync(_threadStore, thread);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to persist thread {ThreadId} after streaming", threadId);
                    }
                    // Completing the channel here, after persistence, is what ends the reader loop
                    // below; without it the caller would wait forever once the pipeline stops.
                    channel.Writer.TryComplete();
                }
            }, CancellationToken.None);

            // The read loop uses CancellationToken.None on purpose: caller cancellation stops the
            // pipeline, and the pump then completes the channel, so every event already queued is
            // still drained.
            await foreach (var evt in channel.Reader.ReadAllAsync(CancellationToken.None))
            {
                yield return evt;
            }
        }
        finally
        {
            // Disposing here can race with late Touch calls from the pump; Touch catches
            // ObjectDisposedException for exactly that case.
            idleWatchdog.Dispose();
        }
    }

    /// <summary>
    /// Classifies a stream failure and logs it with honest severity; returns the terminal
    /// error event to emit, or <c>null</c> when the client cancelled (nothing to tell a
    /// caller that no longer exists).
    /// </summary>
    private string? ClassifyLogAndBuildErrorEvent(Exception ex, CancellationToken callerToken,
        string agentId, string threadId)
    {
        var classification = StreamFaultClassifier.Classify(ex, callerToken);
        // Client cancellation is not reported as an error; null tells both callers to write
        // nothing.
        if (classification.Outcome == StreamFaultClassifier.Outcome.ClientAbort)
        {
            _logger.LogDebug("Agent stream cancelled by client for agent {AgentId}, thread {ThreadId}",
                agentId, threadId);
            return null;
        }

        // A failed provider run is a failure signal, not an info-level curiosity.
        _logger.LogError(ex,
            "Agent stream failed for agent {AgentId}, thread {ThreadId} ({Category})",
            agentId, threadId, classification.Category);
        return StreamFaultClassifier.BuildErrorEvent(classification, threadId);
    }
}

/// <summary>
/// Fires a linked <see cref="CancellationToken"/> when the runtime-owned
/// <c>RunIdleWatchdogInterval</c> elapses without any event flowing from the stream
/// pipeline. Every event written through the tracked writer re-arms the deadline, so a
/// genuinely long generation that keeps emitting events is never cut off, while a wedged
/// provider (no events at all past the interval) releases the wait phase promptly.
/// A null interval disables the watchdog entirely (tracked writer is a pure passthrough).
/// </summary>
internal sealed class RunIdleWatchdog : IDisposable
{
    private readonly TimeSpan? _interval;
    private readonly CancellationTokenSource _idleCts = new();

    public RunIdleWatchdog(TimeSpan? interval) => _interval = interval;

    public CancellationToken Token => _idleCts.Token;

    public void Touch()
    {
        // With a null interval nothing is ever scheduled, so Token never fires and the linked
        // token only follows the caller.
        if (_interval is not { } interval) return;
        try
        {
            // CancelAfter replaces any earlier schedule, so each call pushes the deadline to now
            // plus interval. For example, with a 30 s interval and events at 0 s and 20 s,
            // cancellation fires at 50 s.
            _idleCts.CancelAfter(interval);
        }
        catch (ObjectDisposedException)
        {
            // Pipeline already finished and the run disposed the watchdog; late events
            // after completion must not throw.
        }
    }

    /// <summary>
    /// Wraps a channel writer so every successful write re-arms the idle deadline.
    /// <c>TryWrite</c>, <c>WaitToWriteAsync</c> and <c>TryComplete</c> are forwarded,
    /// and only a successful <c>TryWrite</c> counts as progress.
    /// </summary>
    public ChannelWriter<string> Wrap(ChannelWriter<string> inner) => new TouchingWriter(inner, this);

    public void Dispose() => _idleCts.Dispose();

    private sealed class TouchingWriter : ChannelWriter<string>
    {
        private readonly ChannelWriter<string> _inner;
        private readonly RunIdleWatchdog _watchdog;

        public TouchingWriter(ChannelWriter<string> inner, RunIdleWatchdog watchdog)
        {
            _inner = inner;
            _watchdog = watchdog;
        }

        /// <summary>
        /// Only a write that succeeds counts as progress. A failed TryWrite, such as one on a
        /// completed channel, leaves the deadline unchanged.
        /// </summary>
        public override bool TryWrite(string item)
        {
            var written = _inner.TryWrite(item);
            if (written) _watchdog.Touch();
            return written;
        }

        public override ValueTask<bool> WaitToWriteAsync(CancellationToken cancellationToken = default)
            => _inner.WaitToWriteAsync(cancellationToken);

        public override bool TryComplete(Exception? error = null) => _inner.TryComplete(error);
    }
}

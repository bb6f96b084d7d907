using System.Collections.Generic;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Provides the execution context for agent delegation, carrying the runtime
/// dependencies needed to dispatch sub-agent calls.
/// </summary>
public class DelegationContext
{
    /// <summary>
    /// Channel writer used for streaming output events.
    /// </summary>
    public required ChannelWriter<string> EventWriter { get; init; }

    /// <summary>
    /// Factory used to create new agent instances for delegated execution.
    /// </summary>
    public required IAgentFactory AgentFactory { get; init; }

    /// <summary>
    /// Store used to read and persist conversation threads.
    /// </summary>
    public required IThreadStore ThreadStore { get; init; }

    /// <summary>
    /// Store used to look up sessions.
    /// </summary>
    public required ISessionStore SessionStore { get; init; }

    /// <summary>
    /// Registry of available agents.
    /// </summary>
    public required IAgentRegistry AgentRegistry { get; init; }

    /// <summary>
    /// Identifier of the current session associated with this delegation.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Instance ID of the parent (coordinator) agent.
    /// </summary>
    public required string ParentInstanceId { get; init; }

    /// <summary>
    /// Additional parameters passed from the parent agent to the delegated agent.
    /// </summary>
    public required IDictionary<string, string> Parameters { get; init; }

    /// <summary>
    /// Optional; consumers must tolerate null when no logger was supplied.
    /// </summary>
    public ILogger? Logger { get; init; }

    /// <summary>
    /// Optional interpreter for raw stream updates; may be null.
    /// </summary>
    public IRawStreamUpdateInterpreter? Interpreter { get; init; }
}

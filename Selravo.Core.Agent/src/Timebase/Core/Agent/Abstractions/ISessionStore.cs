using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Persists agent sessions and their instances.</summary>
public interface ISessionStore
{
    /// <summary>Creates a new session.</summary>
    Task<AgentSession> CreateSessionAsync(CancellationToken ct = default);

    /// <summary>Gets a session by id.</summary>
    Task<AgentSession> GetSessionAsync(string sessionId, CancellationToken ct = default);

    /// <summary>Saves changes to a session.</summary>
    Task UpdateSessionAsync(AgentSession session, CancellationToken ct = default);

    /// <summary>Lists every session.</summary>
    Task<IReadOnlyList<AgentSession>> ListSessionsAsync(CancellationToken ct = default);

    /// <summary>Sets the session's title, optionally only when none is set yet.</summary>
    Task<bool> SetSessionTitleAsync(string sessionId, string title, bool onlyIfUnset = false, CancellationToken ct = default);

    /// <summary>Adds an agent instance to the session.</summary>
    Task<bool> AddInstanceAsync(string sessionId, AgentInstanceRecord instance, CancellationToken ct = default);

    /// <summary>Marks an instance as closed or open.</summary>
    Task<AgentInstanceRecord> SetInstanceClosedAsync(string sessionId, string instanceId, bool closed, CancellationToken ct = default);

    /// <summary>Removes an instance from the session.</summary>
    Task<AgentInstanceRecord> RemoveInstanceAsync(string sessionId, string instanceId, CancellationToken ct = default);

    /// <summary>Deletes a session.</summary>
    Task<bool> DeleteSessionAsync(string sessionId, CancellationToken ct = default);
}

using System.Collections.Concurrent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Default in-memory thread store. Threads live until the process
/// exits.
/// </summary>
/// <param name="executionContext">The ambient execution context, used to stamp ownership onto newly created threads and to enforce same-user isolation on read and delete.</param>
public class InMemoryThreadStore(IAgentExecutionContext executionContext) : IThreadStore
{
    /// <summary>
    /// Keyed by thread id across all users; ownership is enforced per call, not by partitioning.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentThread> _threads = new();

    /// <inheritdoc />
    /// <param name="threadId">The thread identifier.</param>
    /// <returns>The existing or newly created <see cref="AgentThread"/>, stamped with the current <see cref="IAgentExecutionContext.ActingUser"/> as its owner when newly created.</returns>
    public AgentThread GetOrCreateThread(string threadId)
    {
        // The owner is the user of the first caller for that id; a second user asking for the same
        // id gets an exception, not a fresh thread.
        var thread = _threads.GetOrAdd(threadId, id => new AgentThread(id)
        {
            // Stamp the owner on creation only. Never re-stamp on an
            // existing thread: the wrong-credential check below relies on
            // the owner recorded at first access staying immutable.
            Owner = executionContext.ActingUser
        });

        // A thread created by a different user is a different mailbox, not
        // "resumed state". Refuse to hand it back so the caller can serve a
        // clean turn error instead.
        if (!AgentOwnership.CanAccess(executionContext, thread.Owner))
        {
            throw new UnauthorizedAccessException(
                $"Thread '{threadId}' is owned by another user.");
        }

        return thread;
    }

    /// <inheritdoc />
    /// <param name="threadId">The thread identifier.</param>
    /// <returns>The thread if found and accessible; null otherwise.</returns>
    public AgentThread? GetThread(string threadId)
    {
        // Hides another user's thread as null so existence is not revealed.
        var thread = _threads.GetValueOrDefault(threadId);
        if (thread is null || !AgentOwnership.CanAccess(executionContext, thread.Owner))
        {
            return null;
        }

        return thread;
    }

    /// <inheritdoc />
    /// <returns>All threads accessible to the current user, ordered by last activity descending.</returns>
    public IEnumerable<AgentThread> GetAllThreads() =>
        _threads.Values
            .Where(t => AgentOwnership.CanAccess(executionContext, t.Owner))
            .OrderByDescending(t => t.LastActivityAt)
            .ToList();

    /// <inheritdoc />
    /// <param name="threadId">The thread identifier to delete.</param>
    /// <returns>True if the thread existed and was removed; false if not found or not owned by the caller.</returns>
    public bool DeleteThread(string threadId)
    {
        // Same ownership boundary as GetAllThreads: one user must not be
        // able to delete another user's thread.
        if (!_threads.TryGetValue(threadId, out var existing) ||
            !AgentOwnership.CanAccess(executionContext, existing.Owner))
        {
            return false;
        }

        // Removal can return false if another call removed the thread between the ownership check
        // and here.
        return _threads.TryRemove(threadId, out _);
    }
}

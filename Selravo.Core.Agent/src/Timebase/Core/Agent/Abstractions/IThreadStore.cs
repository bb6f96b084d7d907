using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Holds conversation threads.</summary>
public interface IThreadStore
{
    /// <summary>Gets the thread, creating it when absent.</summary>
    AgentThread GetOrCreateThread(string threadId);

    /// <summary>Gets the thread.</summary>
    AgentThread GetThread(string threadId);

    /// <summary>Every thread.</summary>
    IEnumerable<AgentThread> GetAllThreads();

    /// <summary>Deletes the thread; false when it did not exist.</summary>
    bool DeleteThread(string threadId);
}

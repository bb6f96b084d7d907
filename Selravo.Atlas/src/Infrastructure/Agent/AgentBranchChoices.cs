using System.Collections.Concurrent;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Per conversation (chat session id): the numbered branch list last shown to the operator and
/// the branch they picked from it. Held in memory for the life of the host.
/// </summary>
public sealed class AgentBranchChoices
{
    private readonly ConcurrentDictionary<string, IReadOnlyList<string>> _shown = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _chosen = new(StringComparer.Ordinal);

    /// <summary>Records the list, in the order it was numbered, as shown in this session.</summary>
    public void Shown(string sessionId, IReadOnlyList<string> names) => _shown[sessionId] = names.ToArray();

    /// <summary>Whether a numbered list has been shown in this session.</summary>
    public bool HasShownList(string sessionId) => _shown.ContainsKey(sessionId);

    /// <summary>The name at a 1-based number of the list last shown; null when out of range.</summary>
    public string? ShownAt(string sessionId, int number) =>
        _shown.TryGetValue(sessionId, out var names) && number >= 1 && number <= names.Count
            ? names[number - 1]
            : null;

    /// <summary>Keeps the operator's pick for this session.</summary>
    public void Set(string sessionId, string branch) => _chosen[sessionId] = branch;

    /// <summary>The branch picked in this session, or null.</summary>
    public string? Get(string sessionId) => _chosen.TryGetValue(sessionId, out var branch) ? branch : null;
}

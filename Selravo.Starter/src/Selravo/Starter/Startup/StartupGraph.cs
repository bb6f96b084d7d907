using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Startup;

/// <summary>
/// The start-order graph of the desired services: each service's dependency edges to its parents.
/// Built only when every parent exists and the dependencies form no cycle.
/// </summary>
public sealed class StartupGraph
{
    private static readonly IReadOnlyList<DependencyEdge> NoParents = [];

    private readonly IReadOnlyDictionary<string, IReadOnlyList<DependencyEdge>> _parents;

    private StartupGraph(IReadOnlyDictionary<string, IReadOnlyList<DependencyEdge>> parents)
    {
        _parents = parents;
    }

    /// <summary>The edges from <paramref name="serviceId"/> to the services it depends on.</summary>
    public IReadOnlyList<DependencyEdge> GetParents(string serviceId) =>
        _parents.TryGetValue(serviceId, out var edges) ? edges : NoParents;

    public static Result<StartupGraph> Build(IReadOnlyList<DesiredService> services)
    {
        var parents = new Dictionary<string, IReadOnlyList<DependencyEdge>>(StringComparer.Ordinal);
        foreach (var service in services)
            parents[service.Id] = service.DependsOn;

        foreach (var service in services)
            foreach (var edge in service.DependsOn)
                if (!parents.ContainsKey(edge.ParentId))
                    return Result.Failure<StartupGraph>(ConfigErrors.UnknownDependency(service.Id, edge.ParentId));

        // Depth-first search; a service met again while still on the path closes a cycle.
        var state = new Dictionary<string, bool>(StringComparer.Ordinal); // false = on path, true = done
        var path = new List<string>();
        foreach (var service in services)
        {
            if (FindCycle(service.Id, parents, state, path) is { } cycle)
                return Result.Failure<StartupGraph>(ConfigErrors.DependencyCycle(cycle));
        }

        return Result.Success(new StartupGraph(parents));
    }

    private static string? FindCycle(string id, Dictionary<string, IReadOnlyList<DependencyEdge>> parents,
        Dictionary<string, bool> state, List<string> path)
    {
        if (state.TryGetValue(id, out var done))
            return done ? null : string.Join(" -> ", path.SkipWhile(p => p != id).Append(id));

        state[id] = false;
        path.Add(id);
        foreach (var edge in parents[id])
        {
            if (FindCycle(edge.ParentId, parents, state, path) is { } cycle)
                return cycle;
        }
        path.RemoveAt(path.Count - 1);
        state[id] = true;
        return null;
    }
}

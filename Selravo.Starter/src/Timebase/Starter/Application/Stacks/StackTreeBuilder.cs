/*
 * Groups live process summaries under their stacks to form the tree sent to UI clients. Build
 * lists configured stacks first, sorted by name ignoring case. Then it adds one node for each
 * stack id found only in the summaries. SnapshotsEqual compares index by index, so the same nodes
 * in a different order count as different.
 */
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;
using Selravo.Starter.Application.Processes;
using Selravo.Starter.Config.Migration;

namespace Selravo.Starter.Application.Stacks;

[WireContract]
public sealed record StackNode(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("services")] IReadOnlyList<ProcessSummary> Services);

internal static class StackName
{
    /// <summary>
    /// Whitespace-only names are invalid; the update handler trims before calling this.
    /// </summary>
    public static bool IsValid(string name) => !string.IsNullOrWhiteSpace(name);
}

internal static class StackTreeBuilder
{
    internal static IReadOnlyList<StackNode> Build(
        IReadOnlyList<ProcessSummary> summaries,
        IReadOnlyList<StackRecord> stacks)
    {
        // Summaries with a null or empty StackId belong to no stack and are left out of the tree.
        var servicesByStack = summaries
            .Where(p => !string.IsNullOrEmpty(p.StackId))
            .GroupBy(p => p.StackId!)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProcessSummary>)g.ToList());

        var nodes = new List<StackNode>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var stack in stacks.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            seenIds.Add(stack.Id);
            nodes.Add(new StackNode(
                stack.Id,
                stack.Name,
                servicesByStack.TryGetValue(stack.Id, out var svcs) ? svcs : []));
        }

        foreach (var (orphanId, orphanSummaries) in servicesByStack)
        {
            if (!seenIds.Contains(orphanId))
                nodes.Add(new StackNode(orphanId, orphanSummaries[0].StackName, orphanSummaries));
        }

        return nodes;
    }

    internal static bool SnapshotsEqual(IReadOnlyList<StackNode>? a, IReadOnlyList<StackNode> b)
    {
        if (a is null || a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            // Only the stack ids and each service's Id, Status and Active are compared. A renamed
            // stack with unchanged services therefore compares equal.
            if (a[i].Id != b[i].Id) return false;
            var aServices = a[i].Services;
            var bServices = b[i].Services;
            if (aServices.Count != bServices.Count) return false;
            for (var j = 0; j < aServices.Count; j++)
                if (aServices[j].Id != bServices[j].Id
                    || aServices[j].Status != bServices[j].Status
                    || aServices[j].Active != bServices[j].Active)
                    return false;
        }
        return true;
    }
}

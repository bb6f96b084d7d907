/*
 * Finds identifiers that appear on more than one expanded instance. FindCollisions groups
 * occurrences by URN with ordinal comparison and returns each URN seen at least twice, in the
 * order it was first met, with all its occurrences.
 */
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed record UrnOccurrence(UrnEntityKind Kind, string ProducingInstanceId);

public sealed record UrnCollision(
    string Urn,
    IReadOnlyList<UrnOccurrence> Occurrences);

public sealed class UrnUniquenessChecker
{
    public IReadOnlyList<UrnCollision> FindCollisions(IEnumerable<ExpandedInstance> instances)
    {
        if (instances is null) throw new System.ArgumentNullException(nameof(instances));

        var occurrencesByUrn = new Dictionary<string, List<UrnOccurrence>>(System.StringComparer.Ordinal);
        var firstSeenOrder = new List<string>();

        // Records one occurrence and ignores a null or empty URN; a new URN is added to first-seen
        // order so the output order is deterministic.
        void Track(string? urn, UrnEntityKind kind, string producingInstanceId)
        {
            if (string.IsNullOrEmpty(urn)) return;
            if (!occurrencesByUrn.TryGetValue(urn, out var bucket))
            {
                bucket = new List<UrnOccurrence>();
                occurrencesByUrn[urn] = bucket;
                firstSeenOrder.Add(urn);
            }
            bucket.Add(new UrnOccurrence(kind, producingInstanceId));
        }

        foreach (var instance in instances)
        {
            // Only instance Ids are tracked here, each as a node occurrence.
            if (instance is null) continue;
            Track(instance.Id, UrnEntityKind.Node, instance.Id);
        }

        var result = new List<UrnCollision>();
        foreach (var urn in firstSeenOrder)
        {
            var occs = occurrencesByUrn[urn];
            if (occs.Count < 2) continue;
            result.Add(new UrnCollision(urn, occs));
        }
        return result;
    }
}

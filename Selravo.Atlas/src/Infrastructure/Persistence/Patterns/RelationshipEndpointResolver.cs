using System;
using System.Collections.Generic;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Resolves a domain's expanded relationship instances to fully-resolved social edges and
/// structurally rejects relationship instances whose endpoint URNs do not match any expanded
/// instance id in the domain.
/// </summary>
public static class RelationshipEndpointResolver
{
    /// <summary>
    /// The per-<c>(file, document-order index, endpoint, kind)</c> failure-materialization cap.
    /// At most this many failures per site are materialized into
    /// <see cref="RelationshipEndpointResolution.Errors"/>; the remainder collapse to a
    /// <see cref="SuppressedEndpointFailures"/> summary. The sampler only bounds the
    /// materialization stage, never the resolution decision.
    /// </summary>
    public const int MaxSampleErrorsPerFailureSite = 3;

    /// <summary>
    /// This is a shared empty map for the overload that skips constraints. An empty map means no
    /// archetype lookup ever succeeds.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RelationshipDefinition> NoArchetypes =
        new Dictionary<string, RelationshipDefinition>(0, StringComparer.Ordinal);

    /// <summary>
    /// Convenience overload that does not consult archetype endpoint constraints.
    /// </summary>
    /// <param name="instances">
    /// The expanded instances of a single domain. Instances whose <c>SourceEndpoint</c> and
    /// <c>TargetEndpoint</c> are both <see langword="null"/> are ordinary entity instances
    /// and are included in the resolvable id set without participating as social edges.
    /// </param>
    public static RelationshipEndpointResolution Resolve(IReadOnlyList<ExpandedInstance> instances)
    {
        // No archetypes means no empty pairs and no type constraints. The predicate is never
        // called and no origins are passed, so every failure is materialized.
        return Resolve(instances, NoArchetypes, static (_, _) => true, null);
    }

    /// <summary>
    /// Resolves a domain's expanded relationship instances to fully-resolved social edges and
    /// structurally rejects relationship instances whose endpoint URNs do not match any
    /// expanded instance id in the domain.
    /// When <paramref name="originByUrn"/> is non-<see langword="null"/>, each failure's site
    /// key is <c>(FilePath, DefIndex, Endpoint, Kind)</c> from the referencing instance's
    /// origin and error materialization is capped at
    /// <see cref="MaxSampleErrorsPerFailureSite"/> per site with the remainder aggregated
    /// into <see cref="RelationshipEndpointResolution.SuppressedFailures"/>. When
    /// <paramref name="originByUrn"/> is <see langword="null"/>, sampling is bypassed
    /// entirely, so every failure is materialized.
    /// </summary>
    /// <param name="instances">
    /// The expanded instances of a single domain. Instances whose <c>SourceEndpoint</c> and
    /// <c>TargetEndpoint</c> are both <see langword="null"/> are ordinary entity instances
    /// and are included in the resolvable id set without participating as social edges.
    /// </param>
    /// <param name="archetypesByType">
    /// Archetype definitions keyed by relationship type URI. An empty dictionary disables
    /// endpoint-constraint checking entirely. Endpoint-constrained archetypes whose endpoint
    /// type has no candidate instance anywhere in the supplied set are counted as "absent"
    /// rather than reported as "dangling".
    /// </param>
    /// <param name="isSubClassOf">
    /// Reflexive, transitive <c>rdfs:subClassOf</c> ancestry probe supplied by the caller.
    /// Class identity is compared only through this callback; this type never compares IRI
    /// strings directly.
    /// </param>
    /// <param name="originByUrn">
    /// Optional origin of each instance as <c>(FilePath, DefIndex)</c>, keyed by instance id.
    /// </param>
    public static RelationshipEndpointResolution Resolve(
        IReadOnlyList<ExpandedInstance> instances,
        IReadOnlyDictionary<string, RelationshipDefinition> archetypesByType,
        Func<string, string, bool> isSubClassOf,
        IReadOnlyDictionary<string, (string FilePath, int DefIndex)>? originByUrn = null)
    {
        // originByUrn is allowed to be null. Its null state is what selects whether sampling
        // happens.
        ArgumentNullException.ThrowIfNull(instances);
        ArgumentNullException.ThrowIfNull(archetypesByType);
        ArgumentNullException.ThrowIfNull(isSubClassOf);

        // The sampler's only observable role: bounding materialization. Resolution consults
        // nothing it records. It is non-null exactly when the caller supplied origin mapping
        // and `null` otherwise.
        FailureSiteSampler? sampler = originByUrn is not null ? new FailureSiteSampler() : null;

        HashSet<string> known = new(StringComparer.Ordinal);
        Dictionary<string, string> typeByUrn = new(StringComparer.Ordinal);
        HashSet<string> distinctTypes = new(StringComparer.Ordinal);
        bool hasUntypedInstance = false;
        HashSet<string> relationshipTypesSeen = new(StringComparer.Ordinal);
        foreach (ExpandedInstance instance in instances)
        {
            // Instances with no id still take part as relationships further down, but nothing can
            // point at them. An untyped but id-bearing instance also sets hasUntypedInstance.
            if (!string.IsNullOrEmpty(instance.Id))
            {
                known.Add(instance.Id);
                // The indexer overwrites, so when two instances share an id the later one's type
                // wins. known keeps only one entry for that id.
                typeByUrn[instance.Id] = instance.InstanceType;
                if (string.IsNullOrEmpty(instance.InstanceType))
                {
                    hasUntypedInstance = true;
                }
                else
                {
                    distinctTypes.Add(instance.InstanceType);
                }
            }

            // A relationship type is recorded if either endpoint is present, which matches the
            // skip rule in the second pass. An instance with both endpoints null is treated as a
            // plain entity.
            if ((instance.SourceEndpoint is not null || instance.TargetEndpoint is not null)
                && !string.IsNullOrEmpty(instance.InstanceType))
            {
                relationshipTypesSeen.Add(instance.InstanceType);
            }
        }

        // A (relationship type, endpoint) pair is "empty" when the domain carries no instance
        // whose type satisfies the archetype's structural endpoint constraint. Empty pairs
        // are detected BEFORE per-instance dangling/type validation so distinct structural
        // failure sites are observable.
        Dictionary<(string TypeUri, string Endpoint), EndpointConstraint> emptyEndpointCandidateSets = new();
        // Only relationship types that some instance actually uses are checked. Archetypes that
        // are never instantiated cannot yield an empty-pair record, because the dictionary would
        // hold no count for them.
        foreach (string relationshipType in relationshipTypesSeen)
        {
            if (!archetypesByType.TryGetValue(relationshipType, out RelationshipDefinition? archetype))
            {
                continue;
            }

            if (archetype.SourceType is { } sourceConstraint
                && CandidateSetIsEmpty(sourceConstraint, distinctTypes, hasUntypedInstance, isSubClassOf))
            {
                emptyEndpointCandidateSets[(relationshipType, "source")] = sourceConstraint;
            }

            if (archetype.TargetType is { } targetConstraint
                && CandidateSetIsEmpty(targetConstraint, distinctTypes, hasUntypedInstance, isSubClassOf))
            {
                emptyEndpointCandidateSets[(relationshipType, "target")] = targetConstraint;
            }
        }

        // This is filled only through ResolveEndpoint, and only for keys already present in
        // emptyEndpointCandidateSets.
        Dictionary<(string TypeUri, string Endpoint), int> emptyEndpointInstanceCounts = new();

        List<ResolvedRelationshipEdge> edges = [];
        List<EndpointResolutionError> errors = [];
        foreach (ExpandedInstance instance in instances)
        {
            if (instance.SourceEndpoint is null && instance.TargetEndpoint is null)
            {
                continue;
            }

            // Both endpoints must resolve before the edge participates in SocialAgent wrap
            // selection - a relationship instance with a single dangling endpoint produces
            // no SocialAgent wrap.
            bool sourceResolved = ResolveEndpoint(
                instance, "source", instance.SourceEndpoint, known, errors,
                emptyEndpointCandidateSets, emptyEndpointInstanceCounts, originByUrn, sampler);
            // The target is resolved even when the source has already failed. Both endpoints
            // record their errors and counts, so one instance can add up to two errors here.
            bool targetResolved = ResolveEndpoint(
                instance, "target", instance.TargetEndpoint, known, errors,
                emptyEndpointCandidateSets, emptyEndpointInstanceCounts, originByUrn, sampler);

            if (!sourceResolved || !targetResolved)
            {
                continue;
            }

            // Both endpoints resolve - enforce archetype type constraints before
            // materializing. A relationship whose endpoint type does not satisfy the
            // archetype's structural constraint remains typed but is rejected (no edge,
            // no social agent).
            RelationshipDefinition? archetype = instance.InstanceType is null
                ? null
                : archetypesByType.GetValueOrDefault(instance.InstanceType);
            // This runs only after both endpoints are confirmed in known, so the null-forgiving
            // operators hold. It also means a dangling endpoint is never type-checked.
            bool sourceTypeOk = EndpointTypeSatisfied(
                instance, "source", instance.SourceEndpoint!,
                archetype?.SourceType, typeByUrn, isSubClassOf, errors, originByUrn, sampler);
            bool targetTypeOk = EndpointTypeSatisfied(
                instance, "target", instance.TargetEndpoint!,
                archetype?.TargetType, typeByUrn, isSubClassOf, errors, originByUrn, sampler);
            if (!sourceTypeOk || !targetTypeOk)
            {
                continue;
            }

            // Edges keep input order, because this is the only place they are appended, inside a
            // single forward pass.
            edges.Add(new ResolvedRelationshipEdge(
                instance.Id,
                instance.InstanceType,
                instance.SourceEndpoint!,
                instance.TargetEndpoint!));
        }

        // Materialize the per-pair truncation records, ordered so the same domain yields
        // the same sequence on every run.
        List<EmptyEndpointCandidateSet> emptySets = [];
        foreach ((var key, EndpointConstraint constraint) in emptyEndpointCandidateSets)
        {
            (string typeUri, string endpoint) = key;
            int skipped = emptyEndpointInstanceCounts.GetValueOrDefault(key);
            // A pair with no instances counted on that endpoint is dropped. A pair can be
            // registered yet show zero here only if none of its instances reached ResolveEndpoint
            // for it, and the dictionary is keyed by the exact InstanceType.
            if (skipped > 0)
            {
                emptySets.Add(new EmptyEndpointCandidateSet(typeUri, endpoint, constraint.Description, skipped));
            }
        }

        // Dictionary enumeration order is not guaranteed, so the sort by type then endpoint is
        // what keeps output stable across runs.
        emptySets.Sort(static (a, b) =>
        {
            int byType = string.CompareOrdinal(a.TypeUri, b.TypeUri);
            return byType != 0 ? byType : string.CompareOrdinal(a.Endpoint, b.Endpoint);
        });

        // Materialize the per-site suppressed tallies, ordered so the same input yields the
        // same sequence on every run.
        List<SuppressedEndpointFailures> suppressed = sampler?.Suppressed() ?? [];
        suppressed.Sort(static (a, b) =>
        {
            int byPath = string.CompareOrdinal(a.FilePath ?? string.Empty, b.FilePath ?? string.Empty);
            if (byPath != 0)
            {
                return byPath;
            }

            // Null DefIndex maps to -1, so unattributed sites sort before any attributed one that
            // has the same FilePath. Null FilePath sorts as empty, which places those sites first.
            int byDefIndex = (a.DefIndex ?? -1).CompareTo(b.DefIndex ?? -1);
            if (byDefIndex != 0)
            {
                return byDefIndex;
            }

            int byType = string.CompareOrdinal(a.TypeUri ?? string.Empty, b.TypeUri ?? string.Empty);
            if (byType != 0)
            {
                return byType;
            }

            int byEndpoint = string.CompareOrdinal(a.Endpoint, b.Endpoint);
            return byEndpoint != 0 ? byEndpoint : a.Kind.CompareTo(b.Kind);
        });

        return new RelationshipEndpointResolution(edges, errors, emptySets, suppressed);
    }

    // A constraint's candidate set is empty when no domain instance carries a type that
    // satisfies it: `IsSatisfiedBy(instanceType, isSubClassOf)` must return `false` for
    // every distinct instance type.
    private static bool CandidateSetIsEmpty(
        EndpointConstraint constraint,
        IReadOnlySet<string> distinctTypes,
        bool hasUntypedInstance,
        Func<string, string, bool> isSubClassOf)
    {
        // A single instance with a null or empty type makes every constraint count as non-empty
        // for the whole domain. Such domains therefore never produce EmptyEndpointCandidateSet
        // records.
        if (hasUntypedInstance)
        {
            // Treat as not-empty so the artifact layer continues to see the dangling-anchor
            // failure: the absence/infeasibility distinction is about the declared
            // constraint, not about malformed instances.
            return false;
        }

        foreach (string type in distinctTypes)
        {
            if (constraint.IsSatisfiedBy(type, isSubClassOf))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ResolveEndpoint(
        ExpandedInstance instance,
        string endpoint,
        string? referencedUrn,
        IReadOnlySet<string> known,
        List<EndpointResolutionError> errors,
        IReadOnlyDictionary<(string TypeUri, string Endpoint), EndpointConstraint> emptyEndpointCandidateSets,
        Dictionary<(string TypeUri, string Endpoint), int> emptyEndpointInstanceCounts,
        IReadOnlyDictionary<string, (string FilePath, int DefIndex)>? originByUrn,
        FailureSiteSampler? sampler)
    {
        var key = (instance.InstanceType, endpoint);
        // An empty-candidate pair short-circuits before the dangling check. Instances of that type
        // never add a per-instance error for this endpoint, even if their URN is also missing.
        // They only raise the pair's skip count.
        if (emptyEndpointCandidateSets.ContainsKey(key))
        {
            // We tally the per-pair count so the artifact layer can summarise truncation
            // per pair without emitting per-instance noise for what is the same structural
            // condition.
            emptyEndpointInstanceCounts[key] = emptyEndpointInstanceCounts.GetValueOrDefault(key) + 1;
            return false;
        }

        return EndpointResolves(instance, endpoint, referencedUrn, known, errors, originByUrn, sampler);
    }

    private static bool EndpointTypeSatisfied(
        ExpandedInstance instance,
        string endpoint,
        string referencedUrn,
        EndpointConstraint? constraint,
        IReadOnlyDictionary<string, string> typeByUrn,
        Func<string, string, bool> isSubClassOf,
        List<EndpointResolutionError> errors,
        IReadOnlyDictionary<string, (string FilePath, int DefIndex)>? originByUrn,
        FailureSiteSampler? sampler)
    {
        if (constraint is null)
        {
            // Without a constraint, any endpoint type passes. This includes relationships whose
            // type has no archetype at all.
            return true; // no structural constraint declared on this endpoint
        }

        // An id that maps to a null or empty type passes the type check. Every id in known was
        // also put into typeByUrn, so the lookup can only fail if the URN is absent, and that case
        // was already rejected above.
        if (!typeByUrn.TryGetValue(referencedUrn, out string? referencedType) || string.IsNullOrEmpty(referencedType))
        {
            // Untyped endpoints are not rejected by type.
            return true;
        }

        if (constraint.IsSatisfiedBy(referencedType, isSubClassOf))
        {
            return true;
        }

        // Type mismatch: emit a property-aware error and let the caller drop the edge.
        if (ShouldMaterialize(sampler, instance, endpoint, EndpointResolutionErrorKind.TypeMismatch, originByUrn))
        {
            errors.Add(new EndpointResolutionError(
                EndpointResolutionErrorKind.TypeMismatch,
                instance.Id,
                endpoint,
                referencedUrn,
                $"Relationship instance '{instance.Id}' {endpoint} '{referencedUrn}' has type " +
                $"'{referencedType}', which does not satisfy the archetype's {endpoint} endpoint constraint."));
        }

        return false;
    }

    private static bool EndpointResolves(
        ExpandedInstance instance,
        string endpoint,
        string? referencedUrn,
        IReadOnlySet<string> known,
        List<EndpointResolutionError> errors,
        IReadOnlyDictionary<string, (string FilePath, int DefIndex)>? originByUrn,
        FailureSiteSampler? sampler)
    {
        // A missing endpoint counts as Dangling, not as a separate kind, so it shares the sampling
        // cap with unknown-URN failures on the same site.
        if (string.IsNullOrEmpty(referencedUrn))
        {
            if (ShouldMaterialize(sampler, instance, endpoint, EndpointResolutionErrorKind.Dangling, originByUrn))
            {
                errors.Add(new EndpointResolutionError(
                    EndpointResolutionErrorKind.Dangling,
                    instance.Id,
                    endpoint,
                    referencedUrn ?? string.Empty,
                    $"Relationship instance '{instance.Id}' is missing its {endpoint} endpoint."));
            }

            return false;
        }

        if (!known.Contains(referencedUrn!))
        {
            if (ShouldMaterialize(sampler, instance, endpoint, EndpointResolutionErrorKind.Dangling, originByUrn))
            {
                errors.Add(new EndpointResolutionError(
                    EndpointResolutionErrorKind.Dangling,
                    instance.Id,
                    endpoint,
                    referencedUrn!,
                    $"Relationship instance '{instance.Id}' references {endpoint} '{referencedUrn}', " +
                    $"which does not match any expanded instance id in the domain."));
            }

            return false;
        }

        return true;
    }

    private static bool ShouldMaterialize(
        FailureSiteSampler? sampler,
        ExpandedInstance instance,
        string endpoint,
        EndpointResolutionErrorKind kind,
        IReadOnlyDictionary<string, (string FilePath, int DefIndex)>? originByUrn)
    {
        if (sampler is null)
        {
            // No origin mapping was supplied, so sampling is bypassed and every failure is
            // materialized.
            return true;
        }

        FailureSiteKey key;
        (string FilePath, int DefIndex) origin;
        // Attribution needs both a non-empty id and an entry in originByUrn. Otherwise the key
        // falls back to the type, and all unattributed failures of one type, endpoint and kind
        // share a single cap.
        if (!string.IsNullOrEmpty(instance.Id)
            && originByUrn!.TryGetValue(instance.Id, out origin))
        {
            // TypeUri is left null on attributed keys. Two instances of different types from the
            // same file and DefIndex therefore share one site.
            key = new FailureSiteKey(origin.FilePath, origin.DefIndex, null, endpoint, kind);
        }
        else
        {
            // Unattributable instance: fall back to the TypeUri + endpoint + kind site
            // identity, the (FilePath, DefIndex) component left absent.
            key = new FailureSiteKey(null, null, instance.InstanceType, endpoint, kind);
        }

        return sampler.ShouldMaterialize(key);
    }

    // Identity of one logical failure site for sampling: the document-order slot of the
    // referencing relationship instance within its definition file, the endpoint it failed
    // on, and the failure kind. The TypeUri component is set only when the referencing
    // instance is unattributable.
    private readonly record struct FailureSiteKey(
        string? FilePath,
        int? DefIndex,
        string? TypeUri,
        string Endpoint,
        EndpointResolutionErrorKind Kind);

    // Tallies failures per site as they are produced. Produces only the materialization
    // decision per failure.
    private sealed class FailureSiteSampler
    {
        /// <summary>
        /// The counts grow by one entry per distinct site and live only as long as a single Resolve
        /// call.
        /// </summary>
        private readonly Dictionary<FailureSiteKey, int> _counts = [];

        /// <summary>
        /// Records one failure at <paramref name="key"/> and returns <see langword="true"/>
        /// while the site's previous count is under the per-site cap, so the caller
        /// materializes at most <see cref="MaxSampleErrorsPerFailureSite"/> detailed errors
        /// per site.
        /// </summary>
        public bool ShouldMaterialize(FailureSiteKey key)
        {
            // The count is read before it is bumped, so the first failure sees 0. With a cap of 3,
            // the calls at counts 0, 1 and 2 materialize and the fourth call onward does not, yet
            // every call is still counted.
            int existing = _counts.GetValueOrDefault(key);
            _counts[key] = existing + 1;

            // The first MaxSampleErrorsPerFailureSite failures at this site materialize as
            // detailed errors; the rest are tallied only.
            return existing < MaxSampleErrorsPerFailureSite;
        }

        /// <summary>
        /// The sites whose tally exceeds the cap, with the count of suppressed failures,
        /// in an unspecified order (the caller sorts deterministically).
        /// </summary>
        public List<SuppressedEndpointFailures> Suppressed()
        {
            List<SuppressedEndpointFailures> suppressed = [];
            foreach ((FailureSiteKey key, int count) in _counts)
            {
                // Math.Min keeps this at zero when the count is at or under the cap. For example,
                // with a cap of 3, a count of 5 gives 2 suppressed failures and a count of 2 gives
                // 0.
                int skipped = count - Math.Min(count, MaxSampleErrorsPerFailureSite);
                if (skipped <= 0)
                {
                    continue;
                }

                suppressed.Add(new SuppressedEndpointFailures(
                    key.FilePath,
                    key.DefIndex,
                    key.TypeUri,
                    key.Endpoint,
                    key.Kind,
                    skipped));
            }

            return suppressed;
        }
    }
}

/// <summary>
/// Result of resolving a domain's expanded relationship instances.
/// </summary>
/// <param name="Edges">
/// Resolved relationship instances in input order. Both endpoints resolve against the
/// domain id space.
/// </param>
/// <param name="Errors">
/// Property-aware validation failures.
/// </param>
/// <param name="EmptyEndpointCandidateSets">
/// Structural-absence diagnostics. Each record names a relationship type and endpoint whose
/// constraint admits no instance type in the domain, with the number of instances that
/// were skipped for it.
/// </param>
/// <param name="SuppressedFailures">
/// Per-site tallies of the endpoint failures the sampler suppressed from
/// <c>Errors</c>, in a deterministic order.
/// </param>
public sealed record RelationshipEndpointResolution(
    IReadOnlyList<ResolvedRelationshipEdge> Edges,
    IReadOnlyList<EndpointResolutionError> Errors,
    IReadOnlyList<EmptyEndpointCandidateSet> EmptyEndpointCandidateSets,
    IReadOnlyList<SuppressedEndpointFailures> SuppressedFailures);

/// <summary>
/// A relationship instance whose <c>source</c> and <c>target</c> URNs both resolve to
/// expanded instance ids.
/// </summary>
public sealed record ResolvedRelationshipEdge(
    string EdgeUrn,
    string TypeUri,
    string SourceUrn,
    string TargetUrn);

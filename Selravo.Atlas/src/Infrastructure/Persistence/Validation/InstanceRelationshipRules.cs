/*
 * Checks instance-map definitions that declare relationship edges, under rule ids I-B5, I-B6 and
 * I-B7 in the InstanceSemantic phase. Apply first walks every def of every instance-map file. It
 * records which def produced each expanded row URN and which defs declare a source or target, and
 * reports I-B5 where such a def's type is not a relationship archetype. It then passes all
 * expanded instances to RelationshipEndpointResolver and turns its per-row errors, aggregated
 * failures and empty candidate sets into violations. The URN map and edge list from the first pass
 * attribute each of these to its producing def. Reports attributed to a file that already has
 * InstanceFormat violations are dropped, while reports with no traceable file go under the Pass
 * scope.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class InstanceRelationshipRules : IValidationRule
{
    /// <summary>
    /// Held only so Validate can build its own ValidationContext; Apply reads ontology, suggestions
    /// and subclass data from whatever context it is given.
    /// </summary>
    private readonly IOntologyStore _ontology;
    private readonly IInstanceMapStore _instanceMaps;
    private readonly IUriSuggestionService _suggestion;
    private readonly ISubClassOfWalker _subClassOf;

    // I-B7 (relationship endpoint domain/range) depends on I-B5 (an edge-declaring def must be typed with a
    // relationship archetype).
    private static readonly IReadOnlyCollection<string> _ruleIds = new[] { "I-B5", "I-B6", "I-B7" };
    /// <summary>
    /// Handed to the ValidationContext built in Validate and exposed through Prerequisites; I-B5
    /// and I-B6 have no entry, so only I-B7 is gated.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> _prerequisites
        = new Dictionary<string, IReadOnlyCollection<string>>
        {
            ["I-B7"] = new[] { "I-B5" },
        };

    /// <summary>
    /// Any null dependency throws ArgumentNullException, so every field is non-null afterwards.
    /// </summary>
    public InstanceRelationshipRules(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        IUriSuggestionService suggestion,
        ISubClassOfWalker subClassOf)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
        _instanceMaps = instanceMaps ?? throw new ArgumentNullException(nameof(instanceMaps));
        _suggestion = suggestion ?? throw new ArgumentNullException(nameof(suggestion));
        _subClassOf = subClassOf ?? throw new ArgumentNullException(nameof(subClassOf));
    }

    public ValidationPhase Phase => ValidationPhase.InstanceSemantic;
    public IReadOnlyCollection<string> RuleIds => _ruleIds;
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Prerequisites => _prerequisites;

    public void Apply(ValidationContext context)
    {
        // Used only as the candidate pool for I-B5 "Did you mean" suggestions.
        IReadOnlySet<string> knownRelationshipUris = context.KnownRelationshipUris;

        // I-B5: a def with non-empty source/target declares a relationship edge, so its type must be a
        // relationship archetype (a class subClassOf RelationshipBase / ContainsBase). Every expanded row URN
        // is mapped back to its def so that later endpoint failures can be attributed to the producing map.
        Dictionary<string, (string File, int Index)> urnToDef = new Dictionary<string, (string File, int Index)>(StringComparer.Ordinal);
        // One entry per edge-declaring def, with its count of rows that have an Id and whether its
        // file is suppressed. The aggregated-failure pass uses it to name the owning map, and the
        // empty-candidate pass uses it to find declaring defs by type.
        List<(string File, int Index, string Id, string Type, int RowCount, bool FileFiredFormatPhase)> defsWithEdges = new();

        foreach (string stem in context.InstanceMapFiles)
        {
            // The same relative path serves as the reported FilePath and as the root of the file's
            // Scope, which is how suppression lookups match it.
            string relPath = $"instances/{stem}.map.json";

            // A file that already has InstanceFormat violations gets no I-B5 check.
            bool fileSuppressed = context.HasFiredFromPhaseAtPrefix(Scope.ForFile(relPath), ValidationPhase.InstanceFormat);

            List<InstanceMapDefinition> defs = context.DefsByFile[stem];

            for (int defIndex = 0; defIndex < defs.Count; defIndex++)
            {
                InstanceMapDefinition def = defs[defIndex];

                // Either endpoint alone makes the def an edge; only null or empty counts as
                // absent, so a whitespace-only value still counts as declared.
                bool declaresEdge = !string.IsNullOrEmpty(def.Source) || !string.IsNullOrEmpty(def.Target);

                // Counts only rows with a non-empty Id, e.g. a def expanding to three rows, one of
                // them without an Id, ends with 2; this becomes the Occurrences of its
                // empty-candidate violation.
                int rowCountSoFar = 0;
                foreach (ExpandedInstance instance in context.ExpandedRowsOf(stem, defIndex))
                {
                    if (!string.IsNullOrEmpty(instance.Id))
                    {
                        // TryAdd keeps the first def seen in file-then-def order, so a URN
                        // produced twice stays attributed to its first producer and the duplicate
                        // raises nothing here; rows without an Id are neither mapped nor counted.
                        urnToDef.TryAdd(instance.Id, (relPath, defIndex));
                        rowCountSoFar++;
                    }
                }

                // Recorded before the suppression check below, so defs in suppressed files remain
                // known to the later passes, carrying their suppression flag.
                if (declaresEdge)
                {
                    defsWithEdges.Add((relPath, defIndex, def.Id, def.Type, rowCountSoFar, fileSuppressed));
                }

                // Suppression skips only the I-B5 check; the URN mapping and edge record above
                // have already happened for this def.
                if (fileSuppressed)
                {
                    continue;
                }

                // A def with an empty type is not reported by I-B5 even when it declares
                // endpoints.
                if (declaresEdge && !string.IsNullOrEmpty(def.Type) && !context.Ontology.IsRelationshipArchetype(def.Type))
                {
                    string? suggested = null;
                    // A null result leaves Suggestion null on the violation.
                    string? suggestion = context.Suggestions.Suggest(def.Type, knownRelationshipUris, SuggestionKind.Relationship);

                    if (suggestion is not null)
                    {
                        suggested = $"Did you mean '{suggestion}'?";
                    }

                    // The scope is file plus def index, and the pointer addresses the type
                    // property of that def, e.g. def 2 gives "/2/type".
                    context.Report(Scope.ForFile(relPath).Append($"def:{defIndex}"), new ValidationViolation(
                        RuleId: "I-B5",
                        Severity: ValidationSeverity.Error,
                        FilePath: relPath,
                        JsonPointer: $"/{defIndex}/type",
                        InstanceId: def.Id,
                        Message: $"Instance map '{def.Id}' declares a source/target endpoint but its type " +
                                 $"'{def.Type}' is not a relationship archetype (a class subClassOf " +
                                 "RelationshipBase or ContainsBase).",
                        Suggestion: suggested));
                }
            }
        }

        // I-B6 / I-B7: relationship grounding + domain/range, evaluated against all expanded instances.
        RelationshipEndpointResolution resolution = RelationshipEndpointResolver.Resolve(
            context.AllExpandedInstances,
            context.RelationshipByUri,
            context.IsSubClassOf,
            urnToDef);

        // TypeMismatch errors map to I-B7; every other error kind maps to I-B6.
        foreach (EndpointResolutionError error in resolution.Errors)
        {
            string ruleId = error.Kind == EndpointResolutionErrorKind.TypeMismatch ? "I-B7" : "I-B6";
            string file = "instances/";
            string pointer = "/";
            // These defaults apply when the edge URN was never mapped to a def. The violation then
            // goes under the Pass scope with the bare "instances/" path and root pointer, and no
            // file suppression check applies to it.
            Scope scope = Scope.Pass; // file-level fallback scope when no per-row location is recoverable

            if (urnToDef.TryGetValue(error.EdgeUrn, out (string File, int Index) resolvedDef))
            {
                file = resolvedDef.File;
                // For example, def index 3 gives "/3/" followed by the endpoint name, and the
                // scope gains matching def and endpoint segments.
                pointer = $"/{resolvedDef.Index}/{error.Endpoint}";
                scope = Scope.ForFile(file).Append($"def:{resolvedDef.Index}").Append($"endpoint:{error.Endpoint}");

                // The owning file already has InstanceFormat violations; don't report the edge twice.
                if (context.HasFiredFromPhaseAtPrefix(Scope.ForFile(file), ValidationPhase.InstanceFormat))
                {
                    continue;
                }
            }

            context.Report(scope, new ValidationViolation(
                RuleId: ruleId,
                Severity: ValidationSeverity.Error,
                FilePath: file,
                JsonPointer: pointer,
                InstanceId: error.EdgeUrn,
                Message: error.Message,
                Suggestion: null));
        }

        // Endpoint failures beyond the reported examples are aggregated into one violation per owning map
        // (or per relationship type when the owning map is unknown), carrying the suppressed count.
        foreach (SuppressedEndpointFailures suppressedFailures in resolution.SuppressedFailures)
        {
            // Same kind-to-rule mapping as for the individual errors.
            string ruleId = suppressedFailures.Kind == EndpointResolutionErrorKind.TypeMismatch ? "I-B7" : "I-B6";

            // Both the owning file and def index must be present to attribute the aggregate to a
            // map; otherwise it falls through to the per-type report below.
            if (suppressedFailures.FilePath is { } owningFile && suppressedFailures.DefIndex is { } owningDef)
            {
                if (context.HasFiredFromPhaseAtPrefix(Scope.ForFile(owningFile), ValidationPhase.InstanceFormat))
                {
                    continue;
                }

                // Looks up the def's id among the edge-declaring defs; if none matches or the id
                // is null, the file path stands in as the map name.
                string owningMapId = defsWithEdges
                    .Where(d => d.File == owningFile && d.Index == owningDef)
                    .Select(d => d.Id)
                    .FirstOrDefault()
                    ?? owningFile;

                // Occurrences carries the suppressed count, so this one violation represents every
                // row beyond the individually reported examples.
                context.Report(Scope.ForFile(owningFile).Append($"def:{owningDef}").Append($"endpoint:{suppressedFailures.Endpoint}"), new ValidationViolation(
                    RuleId: ruleId,
                    Severity: ValidationSeverity.Error,
                    FilePath: owningFile,
                    JsonPointer: $"/{owningDef}/{suppressedFailures.Endpoint}",
                    InstanceId: owningMapId,
                    Message: $"Further rows of instance map '{owningMapId}' fail their {suppressedFailures.Endpoint} " +
                             $"reference the same way as the examples above; this violation stands for all of them.",
                    Suggestion: null,
                    Occurrences: suppressedFailures.SuppressedCount));

                continue;
            }

            // Unattributed aggregate: keyed by relationship type URI under the Pass scope, with no
            // file suppression check.
            context.Report(Scope.Pass, new ValidationViolation(
                RuleId: ruleId,
                Severity: ValidationSeverity.Error,
                FilePath: "instances/",
                JsonPointer: "/",
                InstanceId: suppressedFailures.TypeUri,
                Message: $"Further expanded relationship instances of type '{suppressedFailures.TypeUri}' " +
                         $"fail their {suppressedFailures.Endpoint} reference the same way as the examples " +
                         "above; this violation stands for all of them.",
                Suggestion: null,
                Occurrences: suppressedFailures.SuppressedCount));
        }

        // I-B6 empty-candidate-set: a relationship type with a declared constraint for an endpoint but ZERO
        // expanded instances in the domain satisfying that constraint means every reference on that endpoint
        // fails. Each declaring instance map that expanded rows (and whose file has no InstanceFormat
        // violations) gets its own violation; if no declaring map is found, an aggregated, file-unattributed
        // fallback stands for all of them.
        foreach (EmptyEndpointCandidateSet finding in resolution.EmptyEndpointCandidateSets)
        {
            // Matches on exact ordinal equality of the def's type with the finding's type, so defs
            // typed with a subtype are not counted as declaring.
            List<(string File, int Index, string Id, string Type, int RowCount, bool FileSuppressed)> declaringDefs =
                defsWithEdges.Where(d => string.Equals(d.Type, finding.TypeUri, StringComparison.Ordinal)).ToList();

            // With no matching def, one unattributed violation is reported, with Occurrences taken
            // from the resolver's instance count.
            if (declaringDefs.Count == 0)
            {
                context.Report(Scope.Pass, new ValidationViolation(
                    RuleId: "I-B6",
                    Severity: ValidationSeverity.Error,
                    FilePath: "instances/",
                    JsonPointer: "/",
                    InstanceId: finding.TypeUri,
                    Message: $"Expanded relationship instances of type '{finding.TypeUri}' fail their {finding.Endpoint} " +
                             $"endpoint constraint ('{finding.ConstraintDescription}') — no expanded instance in the " +
                             $"domain satisfies it, typically because the instance map that should produce those " +
                             $"instances expanded to no rows. Every {finding.Endpoint} reference fails; this violation " +
                             "stands for all of them. The originating instance map could not be traced.",
                    Suggestion: $"Check that the instance map(s) producing '{finding.ConstraintDescription}' instances expand to at least one row.",
                    Occurrences: finding.InstanceCount));
                continue;
            }

            foreach ((string file, int defIndex, string id, string type, int rowCountSoFar, bool fileSuppressed) in declaringDefs)
            {
                // Defs that produced no rows with an Id, or whose file is suppressed, are skipped;
                // if every matching def is skipped, the finding yields no violation at all.
                if (rowCountSoFar > 0 && !fileSuppressed)
                {
                    Scope scope = Scope.ForFile(file).Append($"def:{defIndex}").Append($"endpoint:{finding.Endpoint}");

                    context.Report(scope, new ValidationViolation(
                        RuleId: "I-B6",
                        Severity: ValidationSeverity.Error,
                        FilePath: file,
                        JsonPointer: $"/{defIndex}/{finding.Endpoint}",
                        InstanceId: id,
                        Message: $"Instance map '{id}' expanded relationship instances, but no " +
                                 $"expanded instance in the domain satisfies its {finding.Endpoint} " +
                                 $"endpoint constraint ('{finding.ConstraintDescription}') — typically " +
                                 $"because the instance map that should produce those instances expanded " +
                                 $"to no rows. Every {finding.Endpoint} reference fails; this violation " +
                                 $"stands for all of that map's rows.",
                        Suggestion: $"Check that the instance map(s) producing '{finding.ConstraintDescription}' instances expand to at least one row.",
                        Occurrences: rowCountSoFar));
                }
            }
        }
    }

    /// <summary>
    /// Builds a fresh context from the injected stores and this rule's prerequisites, runs Apply,
    /// and returns whatever violations the context collected.
    /// </summary>
    internal ValidationResult Validate()
    {
        ValidationContext context = new(_ontology, _instanceMaps, _suggestion, _subClassOf, _prerequisites);
        Apply(context);
        return new ValidationResult(context.Violations);
    }
}

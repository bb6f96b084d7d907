/*
 * Checks each typed instance-map def against the ontology: an unknown type is an I-B1 error and an
 * abstract type is an I-B23 warning. Files that already have InstanceFormat violations are skipped
 * entirely, and defs with an empty type are ignored. A type counts as a node when it is in
 * KnownNodeTypeUris, and as an edge only otherwise and when the ontology reports a relationship
 * archetype. Neither case gives I-B1 and moves on to the next def. Otherwise the abstract flag is
 * read from the node or relationship table. Validate runs Apply on a fresh context with no
 * prerequisites.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

public sealed class InstanceTypeRules : IValidationRule
{
    private static readonly IReadOnlyCollection<string> _ruleIds = new[] { "I-B1", "I-B23" };

    /// <summary>
    /// Stored only so Validate can construct a context; Apply works solely from the context passed
    /// in.
    /// </summary>
    private readonly IOntologyStore _ontology;
    private readonly IInstanceMapStore _instanceMaps;
    private readonly IUriSuggestionService _suggestion;
    private readonly ISubClassOfWalker _subClassOf;

    public InstanceTypeRules(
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

    public void Apply(ValidationContext context)
    {
        IReadOnlySet<string> knownNodeUris = context.KnownNodeTypeUris;

        foreach (string stem in context.InstanceMapFiles)
        {
            string relPath = $"instances/{stem}.map.json";

            // Unlike the I-B5 pass in InstanceRelationshipRules, this skips the whole file before
            // any def is examined.
            if (context.HasFiredFromPhaseAtPrefix(Scope.ForFile(relPath), ValidationPhase.InstanceFormat))
            {
                continue;
            }

            List<Patterns.InstanceMapDefinition> defs = context.DefsByFile[stem];

            for (int defIndex = 0; defIndex < defs.Count; defIndex++)
            {
                Patterns.InstanceMapDefinition def = defs[defIndex];

                if (string.IsNullOrEmpty(def.Type))
                {
                    continue;
                }

                bool isNode = knownNodeUris.Contains(def.Type);

                // The node check wins: a URI that is a known node type is never tested as a
                // relationship, so its abstract flag comes from NodeTypeByUri.
                bool isEdge = !isNode && context.Ontology.IsRelationshipArchetype(def.Type);

                if (!isNode && !isEdge)
                {
                    string? suggested = null;
                    // Suggestions come only from node type URIs, even though relationship
                    // archetypes also pass this check.
                    string? suggestion = context.Suggestions.Suggest(def.Type, knownNodeUris, SuggestionKind.Class);

                    if (suggestion is not null)
                    {
                        suggested = $"Did you mean '{suggestion}'?";
                    }

                    Scope scope = Scope.ForFile(relPath).Append($"def:{defIndex}");

                    context.Report(scope, new ValidationViolation(
                        RuleId: "I-B1",
                        Severity: ValidationSeverity.Error,
                        FilePath: relPath,
                        JsonPointer: $"/{defIndex}/type",
                        InstanceId: def.Id,
                        Message: $"Instance type '{def.Type}' is not registered in the ontology as an owl:Class subClassOf atlas:NodeBase.",
                        Suggestion: suggested));

                    continue;
                }

                // A type missing from the relevant table yields false from TryGetValue and so gets
                // no warning.
                bool isAbstractType = isNode
                    ? context.NodeTypeByUri.TryGetValue(def.Type, out NodeDefinition? nodeDef) && nodeDef.IsAbstract
                    : context.RelationshipByUri.TryGetValue(def.Type, out RelationshipDefinition? relDef) && relDef.IsAbstract;

                if (isAbstractType)
                {
                    Scope scope = Scope.ForFile(relPath).Append($"def:{defIndex}");

                    // Reported as a warning, whereas the I-B1 check above reports an error.
                    context.Report(scope, new ValidationViolation(
                        RuleId: "I-B23",
                        Severity: ValidationSeverity.Warning,
                        FilePath: relPath,
                        JsonPointer: $"/{defIndex}/type",
                        InstanceId: def.Id,
                        Message: $"Instance type '{def.Type}' is marked abstract (derivation-only) and should not be instantiated directly. " +
                                 "Re-type this instance to a concrete subtype, or unmark the type as abstract.",
                        Suggestion: null));
                }
            }
        }
    }

    internal ValidationResult Validate()
    {
        // An empty prerequisites dictionary means no rule id is gated in this standalone run.
        ValidationContext context = new(_ontology, _instanceMaps, _suggestion, _subClassOf, new Dictionary<string, IReadOnlyCollection<string>>());
        Apply(context);
        return new ValidationResult(context.Violations);
    }
}

/*
 * Apply flattens every expanded row of every def in every instance-map file, in file-then-def
 * order, and passes the sequence to the checker. Each collision it returns becomes one error under
 * a scope keyed by the URN. RenderCollisionMessage lists every occurrence's producing instance id
 * and whether it is a node or an edge. Files with InstanceFormat violations are not excluded here.
 */
using System.Text;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

// I-B17 — the unified node/edge URN namespace must be globally unique across every loaded instance
// map (one URN must never denote two instances). Evaluated over the expanded rows the shared
// ValidationContext holds; collision detection is delegated wholesale to UrnUniquenessChecker.
public sealed class InstanceUrnUniquenessRule : IValidationRule
{
    private static readonly IReadOnlyCollection<string> _ruleIds = new[] { "I-B17" };

    private readonly IOntologyStore _ontology;
    private readonly IInstanceMapStore _instanceMaps;
    private readonly UrnUniquenessChecker _checker;

    /// <summary>
    /// The public constructor supplies a default checker; the internal overload lets a different
    /// checker be injected.
    /// </summary>
    public InstanceUrnUniquenessRule(IOntologyStore ontology, IInstanceMapStore instanceMaps)
        : this(ontology, instanceMaps, new UrnUniquenessChecker())
    {
    }

    internal InstanceUrnUniquenessRule(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        UrnUniquenessChecker checker)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
        _instanceMaps = instanceMaps ?? throw new ArgumentNullException(nameof(instanceMaps));
        _checker = checker ?? throw new ArgumentNullException(nameof(checker));
    }

    public ValidationPhase Phase => ValidationPhase.InstanceSemantic;
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    public void Apply(ValidationContext context)
    {
        // The LINQ chain is deferred, so rows are expanded only as FindCollisions enumerates them;
        // rows are passed as-is, including any without an Id.
        IEnumerable<Patterns.ExpandedInstance> allExpanded = context.InstanceMapFiles
            .SelectMany(stem =>
            {
                List<Patterns.InstanceMapDefinition> defs = context.DefsByFile[stem];

                return Enumerable.Range(0, defs.Count)
                    .SelectMany(i => context.ExpandedRowsOf(stem, i));
            });

        IReadOnlyList<UrnCollision> collisions = _checker.FindCollisions(allExpanded);

        if (collisions.Count == 0)
        {
            return;
        }

        // Each collision stands alone under the Pass scope with a per-occurrence inline list
        // (producing instance id per occurrence) in the message.
        foreach (UrnCollision collision in collisions)
        {
            // Appending the URN gives each collision its own scope. FilePath is empty and
            // JsonPointer null, so the violation names no single file.
            context.Report(Scope.Pass.Append($"urn:{collision.Urn}"), new ValidationViolation(
                RuleId: "I-B17",
                Severity: ValidationSeverity.Error,
                FilePath: string.Empty,
                JsonPointer: null,
                InstanceId: collision.Urn,
                Message: RenderCollisionMessage(collision),
                Suggestion: null));
        }
    }

    private static string RenderCollisionMessage(UrnCollision collision)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("URN '").Append(collision.Urn)
            .Append("' is not unique across the unified node/edge namespace; ")
            .Append("it appears as: ");

        // With two occurrences, a node from 'a' and an edge from 'b', the message reads "URN 'x'
        // is not unique across the unified node/edge namespace; it appears as: node 'a', edge on
        // 'b'. Every node and edge URN must be globally unique."
        for (int i = 0; i < collision.Occurrences.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(", ");
            }

            UrnOccurrence occurrence = collision.Occurrences[i];
            // Any kind other than Node is rendered as "edge on".
            string kind = occurrence.Kind == UrnEntityKind.Node ? "node" : "edge on";
            builder.Append(kind).Append(" '").Append(occurrence.ProducingInstanceId).Append("'");
        }

        builder.Append(". Every node and edge URN must be globally unique.");

        return builder.ToString();
    }
}

namespace Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

/// <summary>
/// One declarative validation invariant operating over the parsed instance map
/// data. Implementations are stateless singletons discovered at startup via
/// <c>IEnumerable&lt;IValidationRule&gt;</c> DI registration.
/// </summary>
/// <remarks>
/// <para>
/// Each rule class typically owns 1–4 rule ids; <see cref="RuleIds"/> is
/// informational so the estate test can enumerate "what rule ids does the
/// pipeline know about" without scanning methods.
/// </para>
/// <para>
/// <see cref="Apply"/> walks the ontology / instance maps / prior rules' emissions
/// in <see cref="ValidationContext"/> and reports violations via
/// <see cref="ValidationContext.Report"/>. Rules <b>must not</b> mutate the
/// context's data — they only read it (the leaf <c>DuplicateInstanceIds</c> rule
/// is the single exception pending its analogous upstream dedup pass).
/// </para>
/// </remarks>
public interface IValidationRule
{
    /// <summary>The phase this rule belongs to. Phases run in order; rules within a phase preserve registration order.</summary>
    ValidationPhase Phase { get; }

    /// <summary>
    /// Rule ids this instance can emit. <b>v1 metadata:</b> surfaces through
    /// <see cref="ValidationRuleCatalog"/> so the estate test and any future
    /// SPARQL-over-rule-catalog query can enumerate "what rules exist" without
    /// instantiating the pipeline. Does <em>not</em> auto-wire emission —
    /// callers still pass <see cref="RuleIds"/> constants explicitly via
    /// <see cref="ValidationContext.Report"/>.
    /// </summary>
    IReadOnlyCollection<string> RuleIds { get; }

    /// <summary>Walks the context, reporting violations.</summary>
    void Apply(ValidationContext context);

    /// <summary>
    /// Subset of <see cref="RuleIds"/> whose emissions should short-circuit
    /// the rest of the pipeline via <see cref="ValidationContext.HasAnyViolations"/>
    /// — used for files that fundamentally can't be walked. Default empty.
    /// </summary>
    IReadOnlyCollection<string> FatalRuleIds => Array.Empty<string>();

    /// <summary>
    /// Rule-id dependency graph consumed by <see cref="ValidationContext.Report"/>
    /// at fire time. Key = prerequisite rule id; value = rule ids whose
    /// emission should be suppressed if the prerequisite has fired at an
    /// ancestor scope. Example from RDF Spec §3.27.3:
    /// <c>PropertyBindingOrphanInstance → {PropertyBindingContextDuplicate}</c>
    /// (don't pile on a cascade against a file with structural corruption).
    /// Default empty.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyCollection<string>> Prerequisites
        => EmptyPrerequisites;

    /// <summary>
    /// One shared empty map serves every rule that keeps the default, so no per-call allocation is
    /// made. It is never written to.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> EmptyPrerequisites =
        new Dictionary<string, IReadOnlyCollection<string>>();
}

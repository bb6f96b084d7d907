using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.QueryEngine;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

/// <summary>
/// Runs a sorted list of <see cref="IValidationRule"/> instances against a
/// <see cref="ValidationContext"/>. Rules execute in (Phase, registration order) order.
///
/// Constructor takes:
///   - rules: typically DI-provided; pipeline sorts them by Phase then by their position
///     in the enumerable to produce a deterministic order.
///   - suggestions: service handed off to the context.
///
/// Run() returns a ValidationResult holding every violation produced by the rules.
///
/// IReadOnlyCollection<RuleId> FatalRuleIds exposes the union of every wired rule's
/// declaration, so callers can read it without re-walking the rules.
///
/// The rule-id → prerequisite-rule-ids map is aggregated once at construction time
/// and handed to every <see cref="ValidationContext"/>.
/// </summary>
public sealed class ValidationPipeline
{
    private readonly IReadOnlyList<IValidationRule> _rules;
    private readonly IUriSuggestionService _suggestions;
    private readonly ISubClassOfWalker _walker;
    private readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> _prerequisites;
    private readonly IExternalDataStore? _externalDataStore;

    public ValidationPipeline(
        IEnumerable<IValidationRule> rules,
        IUriSuggestionService suggestions,
        ISubClassOfWalker walker,
        IExternalDataStore? externalDataStore = null)
    {
        // rules is checked by hand because it is only enumerated, never stored.
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        _suggestions = suggestions ?? throw new ArgumentNullException(nameof(suggestions));
        _walker = walker ?? throw new ArgumentNullException(nameof(walker));
        _externalDataStore = externalDataStore;

        // Phase-then-registration sort preserves deterministic rule order across runs.
        var indexed = rules.Select((r, i) => (rule: r, index: i)).ToList();
        // OrderBy and ThenBy are stable, and sorting on the original index as well keeps rules of
        // equal Phase in the order the enumerable gave them.
        _rules = indexed
            .OrderBy(t => (int)t.rule.Phase)
            .ThenBy(t => t.index)
            .Select(t => t.rule)
            .ToArray();

        // Aggregate per-rule Prerequisites into a single ruleId → IDs map.
        _prerequisites = AggregatePrerequisites(_rules);

        // Union of every rule's fatal-rule declarations.
        FatalRuleIds = _rules
            .SelectMany(r => r.FatalRuleIds)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Union of every wired rule's <see cref="IValidationRule.FatalRuleIds"/>.
    /// </summary>
    public IReadOnlyCollection<string> FatalRuleIds { get; }

    /// <summary>
    /// Execute the rule chain against the supplied ontology store.
    /// The pipeline never commits anything; it returns the typed
    /// <see cref="ValidationResult"/> and the caller decides what to do with it.
    /// </summary>
    public ValidationResult Run(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        IFunctionRegistry? functionRegistry = null,
        IReadOnlyDictionary<(string Uri, int Index), IReadOnlyList<Patterns.ExpandedInstance>>? preExpandedOverrides = null)
    {
        var ctx = new ValidationContext(
            ontology,
            instanceMaps,
            _suggestions,
            _walker,
            _prerequisites,
            functionRegistry,
            _externalDataStore,
            preExpandedOverrides: preExpandedOverrides);

        // Short-circuit on fatal findings. Rules are processed in Phase order; once a
        // rule reports a violation listed in its fatal-rule declarations, the current
        // phase finishes and all remaining phases are skipped, since later rules depend
        // on an ontology shape that is known to be broken.
        ValidationPhase? lastPhase = null;
        // The flag is raised inside one phase but only checked when the next rule belongs to a
        // different phase, so every rule in the phase that produced a fatal finding still runs.
        var skipFurtherRules = false;
        foreach (var rule in _rules)
        {
            // Phase-boundary check: after finishing the last rule of a phase,
            // if any fatal violations fired during that phase, skip all remaining phases.
            if (lastPhase is { } lp && rule.Phase != lp && skipFurtherRules)
                break;

            // The phase is recorded before Apply so the boundary check for the next rule compares
            // against the phase that just ran.
            lastPhase = rule.Phase;
            ctx.SetActivePhase(rule.Phase);

            // Violations are counted before the rule runs so that only the entries this rule
            // appended are checked against its own fatal list; fatal ids from earlier rules are
            // not rechecked.
            var beforeCount = ctx.Violations.Count;
            rule.Apply(ctx);

            var newViolations = ctx.Violations.Count - beforeCount;
            if (rule.FatalRuleIds.Count > 0 && newViolations > 0)
            {
                for (var i = beforeCount; i < ctx.Violations.Count; i++)
                {
                    // A rule's violation stops later phases only if its RuleId is in that same
                    // rule's FatalRuleIds, compared with whatever comparer that collection uses.
                    if (rule.FatalRuleIds.Contains(ctx.Violations[i].RuleId))
                    {
                        skipFurtherRules = true;
                        break;
                    }
                }
            }
        }

        return new ValidationResult(ctx.Violations);
    }

    /// <summary>
    /// Flatten every rule's <see cref="IValidationRule.Prerequisites"/> into one
    /// ruleId → set-of-prerequisite-IDs map.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyCollection<string>> AggregatePrerequisites(
        IReadOnlyList<IValidationRule> rules)
    {
        var aggregated = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            foreach (var (owner, prereqs) in rule.Prerequisites)
            {
                // Several rules may declare prerequisites for the same owner id; their sets are
                // merged, and the ordinal HashSet drops duplicates.
                if (!aggregated.TryGetValue(owner, out var set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    aggregated[owner] = set;
                }
                foreach (var p in prereqs) set.Add(p);
            }
        }
        // The sets are copied to arrays so the map handed to every context cannot be changed
        // through the live HashSet instances.
        return aggregated.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyCollection<string>)kv.Value.ToArray(),
            StringComparer.Ordinal);
    }
}

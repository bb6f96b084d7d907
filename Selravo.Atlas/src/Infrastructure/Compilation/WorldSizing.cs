using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Per-archetype Layer-5 row counts for a domain, computed from its expanded instances and the
/// resolved ontology defaults.
/// </summary>
internal sealed record WorldSizing
{
    public WorldSizing(IReadOnlyDictionary<string, int> RowsByArchetype, int TotalEntities)
    {
        this.RowsByArchetype = RowsByArchetype;
        this.TotalEntities = TotalEntities;
    }

    /// <summary>Archetype URI mapped to the count of rows laid into that archetype.</summary>
    public IReadOnlyDictionary<string, int> RowsByArchetype { get; init; }

    /// <summary>The sum of all per-archetype row counts.</summary>
    public int TotalEntities { get; init; }

    /// <summary>
    /// Sizes a domain from its expanded instances and its defined-archetype set: the null-strategy
    /// node, then per instance its type row and one strategy row per declared or defaulted
    /// property, then the composite strategy node when any composite interval was seen.
    /// </summary>
    /// <param name="instances">The domain's expanded instances.</param>
    /// <param name="definedArchetypeUris">
    /// The defined archetype URIs: an instance whose type is outside this set gets no rows.
    /// </param>
    /// <param name="ontologyDefaults">
    /// The resolved-ontology accessor: a property with no declared intervals counts the row of its
    /// ontology-declared default strategy.
    /// </param>
    internal static WorldSizing Compute(
        IReadOnlyList<ExpandedInstance> instances,
        IReadOnlySet<string> definedArchetypeUris,
        OntologyDefaultsResolver ontologyDefaults)
    {
        var rows = new Dictionary<string, int>(StringComparer.Ordinal);
        // A null list yields no rows at all, not even the null-strategy node.
        if (instances == null)
        {
            return new WorldSizing(rows, 0);
        }

        // The null-strategy node is present in every world.
        Increment(rows, "urn:atlas:vocab:NullStrategyNode");
        bool anyComposite = false;

        foreach (ExpandedInstance inst in instances)
        {
            // Undefined types add no rows, and neither do their properties.
            if (!definedArchetypeUris.Contains(inst.InstanceType))
            {
                continue; // undefined archetype — no node, no rows.
            }

            Increment(rows, inst.InstanceType);

            // Declared property values, unioned with the ontology's declared defaults: a property
            // without declared intervals counts its default strategy's node instead.
            IReadOnlyDictionary<string, PropertyConfiguration> defaults = ontologyDefaults.GetEffective(inst.InstanceType);
            // Each property is counted once; declared intervals take precedence over its default.
            // Example: declared {a}, defaults {a,b} gives a's intervals plus b's default node.
            IEnumerable<string> propertyNames = inst.Properties.Keys.Union(defaults.Keys, StringComparer.Ordinal);
            foreach (string propertyName in propertyNames)
            {
                if (inst.Properties.TryGetValue(propertyName, out List<ExpandedStrategyInterval>? intervals))
                {
                    foreach (ExpandedStrategyInterval interval in intervals)
                    {
                        CountInterval(interval, rows, ref anyComposite);
                    }
                }
                else if (defaults.TryGetValue(propertyName, out PropertyConfiguration? defaultConfig))
                {
                    // A default strategy of any other kind adds no row.
                    switch (defaultConfig.Strategy)
                    {
                        case StaticStrategy:
                            Increment(rows, "urn:atlas:vocab:StaticStrategyNode");
                            break;

                        case BoundStrategy:
                            Increment(rows, "urn:atlas:vocab:BoundStrategyNode");
                            break;

                        case CalculatedStrategy:
                            Increment(rows, "urn:atlas:vocab:CalculatedStrategyNode");
                            break;
                    }
                }
            }
        }

        // A single composite strategy node whenever any composite interval was counted.
        if (anyComposite)
        {
            // Example: two instances of a defined type, each with one Static property, give Null 1
            // + type 2 + Static 2 = 5 rows.
            Increment(rows, "urn:atlas:vocab:CompositeStrategyNode");
        }

        return new WorldSizing(rows, rows.Values.Sum());
    }

    private static void CountInterval(
        ExpandedStrategyInterval interval,
        Dictionary<string, int> rows,
        ref bool anyComposite)
    {
        switch (interval.StrategyType)
        {
            case "StaticStrategy":
                Increment(rows, "urn:atlas:vocab:StaticStrategyNode");
                break;

            case "BoundStrategy":
                Increment(rows, "urn:atlas:vocab:BoundStrategyNode");
                break;

            case "CalculatedStrategy":
                Increment(rows, "urn:atlas:vocab:CalculatedStrategyNode");
                break;

            case "ReferenceStrategy":
                Increment(rows, "urn:atlas:vocab:ReferenceStrategyNode");
                break;

            case "NullStrategy":
                // Covered by the null-strategy node every world holds.
                break;

            case "CompositeStrategy":
                // Composite members are counted recursively; the composite node itself is added
                // once, at the end of Compute.
                anyComposite = true;
                if (interval.Members != null)
                {
                    foreach ((string _, IReadOnlyList<ExpandedStrategyInterval> memberIntervals) in interval.Members)
                    {
                        foreach (ExpandedStrategyInterval memberInterval in memberIntervals)
                        {
                            CountInterval(memberInterval, rows, ref anyComposite);
                        }
                    }
                }

                break;
        }
    }

    private static void Increment(Dictionary<string, int> rows, string archetypeUri)
    {
        rows[archetypeUri] = rows.GetValueOrDefault(archetypeUri) + 1;
    }

    public void Deconstruct(out IReadOnlyDictionary<string, int> RowsByArchetype, out int TotalEntities)
    {
        RowsByArchetype = this.RowsByArchetype;
        TotalEntities = this.TotalEntities;
    }
}

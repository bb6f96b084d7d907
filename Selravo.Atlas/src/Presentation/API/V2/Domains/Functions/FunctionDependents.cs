/*
 * Collects references to a function URI from two sources: instance-map property strategy entries,
 * and ontology properties whose default strategy is calculated. A matching map is reported by its
 * Id and Name, while a matching property is reported by the local name of its URI. Each source has
 * its own duplicate filter, and the constants label each entry so the two sources can be told
 * apart.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Presentation.API.DTOs;

namespace Selravo.Atlas.Presentation.API.V2.Domains.Functions;

/// <summary>
/// Finds the artifacts within the loaded branch that reference a function:
/// an Instance Map property strategy whose <c>FunctionUri</c> matches, or a property whose
/// <c>DefaultConfig.Strategy</c> is a Calculated strategy with a matching <c>FunctionUri</c>.
/// Matching is a plain ordinal URI compare.
/// </summary>
internal static class FunctionDependents
{
    /// <summary>
    /// Instance-map hits get InstanceMapKind with CalculatedReferenceType, and property hits get
    /// PropertyKind with DefaultConfigReferenceType.
    /// </summary>
    public const string InstanceMapKind = "instanceMap";
    public const string CalculatedReferenceType = "calculated-strategy";
    public const string PropertyKind = "property";
    public const string DefaultConfigReferenceType = "default-config-calculated-strategy";

    public static IReadOnlyList<DependentRef> Find(
        IOntologyStore ontology,
        IInstanceMapStore instanceMaps,
        string functionUri)
    {
        var dependents = new List<DependentRef>();
        // The sets are kept per source, so a map Id equal to a property Uri does not suppress
        // either entry. Within one source, a repeated Id or Uri is reported only once, and the
        // first occurrence wins.
        var seenMaps = new HashSet<string>(StringComparer.Ordinal);
        var seenProperties = new HashSet<string>(StringComparer.Ordinal);

        foreach (var map in instanceMaps.GetAllInstanceMaps())
        {
            // References is evaluated first, so only matching maps are recorded in seenMaps.
            if (References(map, functionUri) && seenMaps.Add(map.Id))
            {
                dependents.Add(new DependentRef(map.Id, map.Name, InstanceMapKind, CalculatedReferenceType));
            }
        }

        foreach (var property in ontology.GetProperties())
        {
            // Here the strategy is matched by its runtime type, whereas map entries are matched by
            // their Type string.
            if (property.DefaultConfig?.Strategy is CalculatedStrategy calculated
                && string.Equals(calculated.FunctionUri, functionUri, StringComparison.Ordinal)
                && seenProperties.Add(property.Uri))
            {
                // The local name serves as both id and name. Two properties with different URIs
                // but the same local name therefore yield two entries with identical labels.
                var name = UrnHelper.ExtractLocalName(property.Uri);
                dependents.Add(new DependentRef(name, name, PropertyKind, DefaultConfigReferenceType));
            }
        }

        return dependents;
    }

    private static bool References(InstanceMapDefinition map, string functionUri) =>
        PropertiesReference(map.Properties, functionUri);

    private static bool PropertiesReference(
        Dictionary<string, List<PropertyStrategyEntry>>? properties,
        string functionUri)
    {
        // A map without a Properties dictionary references nothing.
        if (properties == null) return false;
        foreach (var entries in properties.Values)
        {
            foreach (var entry in entries)
            {
                // The Type compare is ordinal and case-sensitive, so "calculatedStrategy" would
                // not match. The first matching entry ends the scan.
                if (string.Equals(entry.Type, "CalculatedStrategy", StringComparison.Ordinal)
                    && string.Equals(entry.FunctionUri, functionUri, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }
}

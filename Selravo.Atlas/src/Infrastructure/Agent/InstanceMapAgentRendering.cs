/*
 * Turns a parsed instance-map definition into a list of markdown-style text lines.
 * RenderDefinition writes the header fields, then any sources with their transforms, map entries
 * and properties. Properties go to RenderPropertyEntries, which calls RenderStrategyEntry for each
 * strategy; composite strategies call back into RenderPropertyEntries with a deeper indent. An
 * optional map from property key to enumeration type annotates property headings with enum members
 * and decodes static values. Every method is static and only appends to the list it is given.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Pure functions for rendering a parsed instance-map definition as the layperson
/// summary the agent tool returns.
/// </summary>
internal static class InstanceMapAgentRendering
{
    // Bounds the inline enum annotation so no enumeration type can flood
    // context through a single property binding.
    // Truncated annotations point to GetOntologyEnumType for the full member set.
    private const int MaxInlineEnumMembers = 10;

    /// <summary>
    /// Shared empty fallback, so lookups further down never need a null check on the bindings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EnumerationType> NoEnumBindings =
        new Dictionary<string, EnumerationType>();

    public static IReadOnlyList<string> RenderDefinition(
        InstanceMapDefinition def,
        IReadOnlyDictionary<string, EnumerationType>? propertyEnumBindings = null)
    {
        var enumBindings = propertyEnumBindings ?? NoEnumBindings;
        var lines = new List<string>
        {
            $"**{def.Name}**",
            $"- Definition ID: {def.Id}",
            $"- Type: {def.Type}",
            $"- Instance ID: {def.InstanceId}",
            $"- Instance Label: {def.Label ?? "none"}",
            $"- Description: {def.Description ?? "none"}",
            $"- Expansion Mode: {InstanceMapExpander.DetectMode(def)}",
        };

        // The pattern rejects both null and empty collections, so the "Sources" heading never
        // appears without items under it.
        if (def.Sources is { Count: > 0 })
        {
            lines.Add("- Sources:");
            foreach (var (alias, src) in def.Sources)
            {
                lines.Add($"  - {alias}: bindingPath={src.BindingPath}");
                if (src.Transforms is { Count: > 0 })
                {
                    foreach (var (transformKey, t) in src.Transforms)
                        lines.Add($"    - transforms.{transformKey}: regex={t.Regex}");
                }
            }
        }

        if (def.Map is { Count: > 0 })
        {
            lines.Add("- Map Entries:");
            foreach (var me in def.Map)
                lines.Add($"  - {me.Name}: data: {me.Data}{(me.Wrap ? " (wrap)" : "")}");
        }

        if (def.Properties is { Count: > 0 })
        {
            lines.Add("- Properties:");
            RenderPropertyEntries(lines, "  ", def.Properties, enumBindings);
        }

        return lines;
    }

    private static void RenderPropertyEntries(
        List<string> lines,
        string prefix,
        Dictionary<string, List<PropertyStrategyEntry>> properties,
        IReadOnlyDictionary<string, EnumerationType> enumBindings)
    {
        foreach (var (propKey, entries) in properties)
        {
            // The result is null when the key has no binding. The same binding is passed to every
            // strategy under this key, so static values decode against the property's own enum.
            var binding = enumBindings.GetValueOrDefault(propKey);
            lines.Add(prefix + propKey + FormatEnumAnnotation(binding) + ":");
            foreach (var entry in entries)
            {
                // Each nesting level adds two spaces to the indent prefix.
                RenderStrategyEntry(lines, prefix + "  ", entry, binding, enumBindings);
            }
        }
    }

    private static void RenderStrategyEntry(
        List<string> lines,
        string prefix,
        PropertyStrategyEntry entry,
        EnumerationType? binding,
        IReadOnlyDictionary<string, EnumerationType> enumBindings)
    {
        // This suffix goes on the main line of every strategy case. The argument lines under a
        // calculated strategy do not get it.
        var validFrom = entry.ValidFrom != null ? $" (from {entry.ValidFrom})" : "";
        switch (entry.Type)
        {
            case "StaticStrategy":
                // Without a binding, the value is printed raw with no decoded suffix.
                var decoded = binding is not null ? FormatDecodedValue(binding, entry.Value) : "";
                lines.Add($"{prefix}static value={entry.Value}{decoded}{validFrom}");
                break;
            case "BoundStrategy":
                lines.Add($"{prefix}bound path={entry.BindingPath}{validFrom}");
                break;
            case "CalculatedStrategy":
                lines.Add($"{prefix}calculated uri={entry.FunctionUri}{validFrom}");
                if (entry.Arguments is { Count: > 0 })
                {
                    lines.Add($"{prefix}  arguments:");
                    // Arguments are sorted by their Order field, so list position does not affect
                    // the printed sequence.
                    foreach (var arg in entry.Arguments.OrderBy(a => a.Order))
                    {
                        // Any argument type other than the exact string "propertyRef" is printed
                        // as a literal.
                        var source = arg.Type == "propertyRef"
                            ? $"propertyRef {arg.PropertyUri}{(arg.InstanceUri is not null ? $" @ {arg.InstanceUri}" : "")}"
                            : $"literal {arg.Value}";
                        lines.Add($"{prefix}    - {arg.Parameter} ({arg.Type}): {source}");
                    }
                }
                break;
            case "ReferenceStrategy":
                lines.Add($"{prefix}reference -> instance={entry.InstanceUri} property={entry.PropertyUri}{validFrom}");
                break;
            case "CompositeStrategy":
                lines.Add($"{prefix}composite (composed per field){validFrom}");
                if (entry.Members is { Count: > 0 })
                    RenderPropertyEntries(lines, prefix + "  ", entry.Members, enumBindings);
                break;
            default:
                // Strategy types with no case of their own print their type name as given.
                lines.Add($"{prefix}{entry.Type}{validFrom}");
                break;
        }
    }

    private static string FormatEnumAnnotation(EnumerationType? e)
    {
        if (e is null) return "";
        var inline = e.Members
            .Take(MaxInlineEnumMembers)
            .Select(m => $"{m.Key}={m.Label ?? m.Name}");
        // With 12 members, the first 10 are listed inline, followed by a note that names all 12.
        var overflow = e.Members.Count > MaxInlineEnumMembers
            ? $", … use GetOntologyEnumType for the full {e.Members.Count}-member roster"
            : "";
        return $" (enum {ExtractLocalName(e.Uri)}: {string.Join(", ", inline)}{overflow})";
    }

    private static string FormatDecodedValue(EnumerationType e, object? value)
    {
        // The match is made on the value's string form with ordinal comparison, so a static value
        // of 3 matches a member keyed "3" but not one keyed "03".
        var keyText = value?.ToString();
        var match = e.Members.FirstOrDefault(m => string.Equals(m.Key, keyText, StringComparison.Ordinal));
        return match is null
            ? $" [{ExtractLocalName(e.Uri)}: no member currently matches this key — not an error, ADR 030 allows unmodelled keys]"
            : $" [{ExtractLocalName(e.Uri)}: {match.Label ?? match.Name}]";
    }

    private static string ExtractLocalName(string uri)
    {
        // Keeps only the text after the last colon, so "a:b:Status" becomes "Status". A URI with
        // no colon is returned whole.
        var lastColon = uri.LastIndexOf(':');
        return lastColon >= 0 ? uri[(lastColon + 1)..] : uri;
    }
}

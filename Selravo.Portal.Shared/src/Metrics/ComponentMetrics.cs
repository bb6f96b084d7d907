using System;
using System.Collections.Generic;

namespace Selravo.Portal.Shared.Metrics;

/// <summary>
/// The product-defined metrics the portal knows how to display for each
/// component.
/// </summary>
/// <remarks>
/// Static and shipped in the portal because the metrics are a product-owned
/// contract, not per-deployment configuration: they change with the product
/// release and move in lockstep.
/// </remarks>
public static class ComponentMetrics
{
    /// <summary>
    /// Keys match component names ordinally, so "historian" finds nothing and falls back to the
    /// empty list. Each list's order is the order the tiles read in.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<MetricDescriptor>> Map =
        new Dictionary<string, IReadOnlyList<MetricDescriptor>>(StringComparer.Ordinal)
        {
            // Inventory and rate metrics, none of which a window can total.
            ["Historian"] =
            [
                new("Datasets",           Windowed: false),
                new("Tags",               Windowed: false),
                new("Collectors",         Windowed: false),
                new("Reads per second",   Windowed: false),
                new("Writes per second",  Windowed: false),
            ],

            // Types and Instances are already all-encompassing total counts
            // (entity + relationship + property), so they carry the same
            // <c>Windowed: false</c> every other cumulative inventory metric
            // does. The <c>Composes</c> array names each one's own components.
            ["Atlas"] =
            [
                new("Types",              Windowed: false,
                    Composes: ["EntityTypes", "RelationshipTypes", "PropertyTypes"]),
                new("Instances",          Windowed: false,
                    Composes: ["Entities", "Relationships", "InstanceProperties"]),
                new("Domains",            Windowed: false),
                new("Libraries",          Windowed: false),
                new("Reads per second",   Windowed: false),
            ],

            // The bridge's one integer gauge is a windowed running tally.
            // "Egress" rather than the metric's own "Tags" name: the
            // dashboard has a Historian tile page of its own, and the same
            // word meaning two different things on two chart pages is the
            // kind of collision that reads as a bug.
            ["Bridge"] =
            [
                new("Egress",             Windowed: true),
                new("Targets",            Windowed: false),
            ],

            // Clients and Users are derived from the configured-provider
            // metric each; the display name ("Clients", "Users") is just what
            // the card reads, not the raw config key it measures.
            ["Pulse"] =
            [
                new("Clients",     Windowed: false,
                    Composes: ["Clients:Configured"]),
                new("Users",       Windowed: false,
                    Composes: ["Users:Configured"]),
                new("Gage Enabled", Windowed: false),
                new("Gage Usage",   Windowed: true),
                new("IdPs",        Windowed: false),
            ],
        };

    /// <summary>Components this deployment has metric definitions for.</summary>
    public static IEnumerable<string> Components => Map.Keys;

    /// <summary>
    /// The metrics worth showing for <paramref name="component"/>, in the order
    /// they should read. Empty when the portal has no definitions for that
    /// component: an unfamiliar implementation shows no typed tiles rather than
    /// wrong ones.
    /// </summary>
    public static IReadOnlyList<MetricDescriptor> For(string component) =>
        Map.TryGetValue(component, out var metrics)
            ? metrics
            : [];

    /// <summary>
    /// The descriptor for <paramref name="key"/> under <paramref name="component"/>,
    /// when this portal knows one, otherwise the caller's <paramref name="key"/>
    /// with <see cref="MetricDescriptor.Windowed"/> false. The unknown fallback
    /// is what keeps an unfamiliar product honest: its numbers are shown verbatim
    /// under their own names.
    /// </summary>
    public static MetricDescriptor DescriptorFor(string component, string key)
    {
        // A linear scan is enough here: each component defines at most five metrics.
        foreach (var descriptor in For(component))
        {
            // Matches only on Key, the display name, never on a Composes entry. So looking up
            // "Clients:Configured" under Pulse misses and gets the plain fallback.
            if (string.Equals(descriptor.Key, key, StringComparison.Ordinal))
                return descriptor;
        }

        // The fallback never composes and is never windowed. An unknown key is therefore plotted
        // as its own store metric and never totalled over a window.
        return new MetricDescriptor(key, Windowed: false);
    }
}

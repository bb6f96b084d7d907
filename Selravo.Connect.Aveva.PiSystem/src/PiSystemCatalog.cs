using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Catalog shape consumed by hub descriptor projection: path set + wire templates.
/// Wire form is <c>{instanceId}/{nameFilter}/[Tag:path]</c>; match form is a compiled regex that
/// captures the <c>/elements/... | /attributes/...</c> tail as <c>Tag</c>. Most-specific template
/// wins at match time, so templates are ordered longest-prefix-first. The catalog pre-sorts that
/// order and publishes both the per-template wire strings and the compiled regexes.
/// </summary>
internal static class PiSystemCatalog
{
    public static PiSystemCatalogResult Build(string instanceId, PiSystemOptions opts, ILogger? log = null)
    {
        // Every {instanceId}/{topic} row is the same catalog entry — only the NameFilter doesn't.
        // Hundreds of rows from one AF root + filter cap's to a single wire form
        // `{instanceId}/{NameFilter}/[Tag:path]` with one MatchRegex covering all rows that
        // minted with that filter. Dedup by NameFilter; BindingPaths still carries every
        // well-formed row so the hub sees the full operator intent. Resolutions keyed by
        // wire path resolve to the owning template's exact NameFilter at ingest time.
        var bindingPaths = new HashSet<string>(StringComparer.Ordinal);
        var wireTemplates = new List<string>();
        var templates = new List<PiSystemTemplate>();
        var resolutions = new Dictionary<string, CatalogResolution>(StringComparer.Ordinal);

        // Null or empty Topics yields an empty result, not an error.
        if (opts.Topics == null || opts.Topics.Count == 0) return new(bindingPaths, wireTemplates, templates, resolutions);

        var uniqueFilters = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (topicName, topicOptions) in opts.Topics)
        {
            if (string.IsNullOrEmpty(topicName) || topicOptions == null)
            {
                if (log != null)
                    log.LogWarning("PI System instance '{Id}': empty topic key or null topic options in Topics — skipping.", instanceId);
                continue;
            }
            // Whitespace-only filters are rejected too, since they would produce a template that
            // no path can sensibly match.
            if (string.IsNullOrWhiteSpace(topicOptions.NameFilter))
            {
                if (log != null)
                    log.LogWarning(
                        "PI System instance '{Id}' topic '{Topic}': empty NameFilter — skipping.", instanceId, topicName);
                continue;
            }
            // Path uses the raw topic key, so keys that differ only in case give separate paths
            // because comparison is ordinal.
            var path = instanceId + "/" + topicName;
            // The first row for a path wins; later duplicates add no resolution and no filter.
            if (!bindingPaths.Add(path))
            {
                if (log != null)
                    log.LogWarning(
                        "PI System instance '{Id}' topic '{Topic}': duplicate path; ignored.", instanceId, topicName);
                continue;
            }
            resolutions[path] = new CatalogResolution(topicOptions.NameFilter, topicName);
            // Set, so several topics sharing a NameFilter collapse into one template; two topics
            // with filter "Pump*" give one wire form.
            uniqueFilters.Add(topicOptions.NameFilter);
        }

        foreach (var filter in uniqueFilters)
        {
            var wire = PiSystemTemplate.Build(instanceId, filter);
            templates.Add(wire);
            // WireTemplates keeps the set's enumeration order and is not re-sorted with Templates
            // below.
            wireTemplates.Add(wire.WireForm);
        }

        // Longest filter first, so a caller that takes the first match gets the most specific
        // filter. OrderByDescending is stable, so equal lengths keep their earlier order.
        templates = templates.OrderByDescending(t => t.NameFilter.Length).ToList();
        return new(bindingPaths, wireTemplates, templates, resolutions);
    }
}

/// <summary>
/// Outcome of catalog construction — path set for hub bindings, wire templates for
/// descriptor projection, compiled templates for sample ingest, and the wire-path → catalog
/// span lookup the hub's execution mapper uses to recover each subscription's per-path
/// <c>NameFilter</c> and <c>TopicName</c> context at sample ingest.
/// </summary>
internal sealed record PiSystemCatalogResult(
    HashSet<string> BindingPaths,
    List<string> WireTemplates,
    List<PiSystemTemplate> Templates,
    Dictionary<string, CatalogResolution> Resolutions);

/// <summary>Per-binding-path catalog context the execution mapper reads to enrich inbound samples
/// without recomputing filter&rarr;topic lookups per frame.</summary>
internal readonly record struct CatalogResolution(string NameFilter, string TopicName);

/// <summary>Compiled template — wire form for descriptors, regex for ingest matching.</summary>
internal sealed class PiSystemTemplate
{
    public string NameFilter { get; }
    public string WireForm { get; }
    public Regex MatchRegex { get; }

    private PiSystemTemplate(string nameFilter, string wireForm, Regex matchRegex)
    {
        NameFilter = nameFilter;
        WireForm = wireForm;
        MatchRegex = matchRegex;
    }

    public static PiSystemTemplate Build(string instanceId, string nameFilter)
    {
        var wire = instanceId + "/" + nameFilter + "/[Tag:path]";
        // Both pieces are escaped so characters such as '.' or '*' in an id or filter match
        // literally.
        var regex = new StringBuilder("^")
            .Append(Regex.Escape(instanceId)).Append('/')
            .Append(Regex.Escape(nameFilter)).Append('/')
            .Append("(?<Tag>").Append(Selravo.Atlas.Shared.Templates.TemplateParameterTypes.MatchPattern(Selravo.Atlas.Shared.Templates.TemplateParameterType.Path)).Append(")")
            .Append("$")
            .ToString();
        // Compiled once per unique filter at build time; matching runs per sample.
        return new(nameFilter, wire, new(regex, RegexOptions.Compiled));
    }

    /// <summary>True iff <paramref name="bindingPath"/> matches this template&#x2019;s wire shape.
    /// <paramref name="tag"/> is the captured <c>/elements/... | /attributes/...</c> tail when matched.</summary>
    public bool TryMatch(string bindingPath, out string tag)
    {
        var m = MatchRegex.Match(bindingPath);
        if (!m.Success)
        {
            tag = string.Empty;
            return false;
        }
        // The anchored pattern has one named group, so on success it holds the tail after the
        // filter segment.
        tag = m.Groups["Tag"].Value;
        return true;
    }
}

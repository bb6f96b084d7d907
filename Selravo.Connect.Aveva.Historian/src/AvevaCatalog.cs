using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Connect.Aveva.Historian;

internal static class AvevaCatalog
{
    /// <summary>
    /// Builds the full AVEVA catalog from the declared topics. Every valid topic produces
    /// one binding-path entry, and there is one wire-form template per distinct TagFilter
    /// (templates are de-duped by filter — multiple topics over the same filter share a template).
    /// Null-safe on the DTO path: a null topic key or null topic options is skipped with a
    /// warning (never a NullReferenceException); empty TagFilter likewise. Resolutions maps each
    /// binding path to the TagFilter and topic key it was derived from.
    /// </summary>
    public static AvevaCatalogResult Build(
        string instanceId,
        AvevaHistorianOptions opts,
        Microsoft.Extensions.Logging.ILogger? log = null)
    {
        var bindings    = new HashSet<string>(StringComparer.Ordinal);
        var wires       = new List<string>();
        var templates   = new List<AvevaTemplate>();
        var resolutions = new Dictionary<string, AvevaCatalogResolution>(StringComparer.Ordinal);
        // Empty or null Topics returns empty, non-null collections.
        if (opts.Topics is null || opts.Topics.Count == 0) return new AvevaCatalogResult(bindings, wires, templates, resolutions);

        // Filters are de-duplicated ordinally, so "Area_0*" and "area_0*" each get their own
        // template.
        var seenFilters = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (topicName, topic) in opts.Topics)
        {
            if (string.IsNullOrEmpty(topicName) || topic is null)
            {
                log?.LogWarning("AVEVA instance '{Id}': empty topic key or null topic options in Topics — skipping.", instanceId);
                continue;
            }

            // A whitespace-only filter counts as empty and is skipped.
            if (string.IsNullOrWhiteSpace(topic.TagFilter))
            {
                log?.LogWarning("AVEVA instance '{Id}' topic '{Topic}': empty TagFilter — skipping.", instanceId, topicName);
                continue;
            }

            // Topic "L1" on instance "h1" yields "h1/L1". The first topic to claim a path wins,
            // and later ones are skipped without touching resolutions or filters.
            var bindingPath = instanceId + "/" + topicName;
            if (!bindings.Add(bindingPath))
            {
                log?.LogWarning("AVEVA instance '{Id}' topic '{Topic}': duplicate path; ignored.", instanceId, topicName);
                continue;
            }

            resolutions[bindingPath] = new AvevaCatalogResolution(topic.TagFilter, topicName);
            // Only accepted topics contribute filters, so skipped topics never produce templates.
            seenFilters.Add(topic.TagFilter);
        }

        // Wires are added in set enumeration order and are not re-sorted with the templates, so
        // the two lists need not line up by index.
        foreach (var filter in seenFilters)
        {
            var t = AvevaTemplate.Build(instanceId, filter);
            templates.Add(t);
            wires.Add(t.WireForm);
        }

        // Sort templates by descending filter length so the longest (most specific)
        // filter comes first.
        templates = templates.OrderByDescending(t => t.TagFilter.Length).ToList();

        return new AvevaCatalogResult(bindings, wires, templates, resolutions);
    }
}

/// <summary>Cached topic information for the catalog.</summary>
/// <param name="BindingPaths">One binding path per distinct topic, keyed by declared topic name.</param>
/// <param name="WireTemplates">One wire-form template per distinct AVEVA tag filter.</param>
/// <param name="Templates">Pre-built templates per distinct filter, ready for <see cref="AvevaTemplate.TryMatch"/>.</param>
/// <param name="Resolutions">Binding path → TagFilter and topic key derived from the declared Topics entry.</param>
internal sealed record AvevaCatalogResult(
    HashSet<string> BindingPaths,
    List<string> WireTemplates,
    List<AvevaTemplate> Templates,
    Dictionary<string, AvevaCatalogResolution> Resolutions);

/// <summary>Resolution metadata derived from a declared topic entry.</summary>
/// <param name="TagFilter">The AVEVA wildcard filter for the topic, e.g. <c>Area_0*</c>.</param>
/// <param name="TopicName">The <c>Topics</c> key declared in the configuration.</param>
internal readonly record struct AvevaCatalogResolution(string TagFilter, string TopicName);

/// <summary>
/// One AVEVA wire-form template: <c>{InstanceId}/{tagFilter}/[Tag:path]</c>. The filter is
/// embedded verbatim from the topic config (wildcard syntax preserved on the wire).
/// One is built per distinct tag filter; call <see cref="TryMatch"/> to extract the tag.
/// </summary>
internal sealed class AvevaTemplate
{
    public string TagFilter  { get; }
    public string WireForm   { get; }
    public Regex  MatchRegex { get; }

    private AvevaTemplate(string tagFilter, string wireForm, Regex matchRegex)
    {
        TagFilter  = tagFilter;
        WireForm   = wireForm;
        MatchRegex = matchRegex;
    }

    public static AvevaTemplate Build(string instanceId, string tagFilter)
    {
        var wire = $"{instanceId}/{tagFilter}/[Tag:path]";

        var pattern = new StringBuilder("^")
            .Append(Regex.Escape(instanceId)).Append('/')
            .Append(Regex.Escape(tagFilter)).Append('/')
            .Append("(?<Tag>").Append(TemplateParameterTypes.MatchPattern(TemplateParameterType.Path)).Append(")$")
            .ToString();

        // Each filter's regex is compiled once and reused for every match.
        return new AvevaTemplate(tagFilter, wire, new Regex(pattern, RegexOptions.Compiled));
    }

    /// <summary>
    /// Attempts to extract the tag portion of a binding path that matches this template.
    /// Returns false if the path does not match this template's prefix/filter.
    /// </summary>
    public bool TryMatch(string bindingPath, out string tag)
    {
        var m = MatchRegex.Match(bindingPath);
        // The out parameter must be assigned on every path, so a failed match leaves an empty tag.
        if (!m.Success) { tag = string.Empty; return false; }
        tag = m.Groups["Tag"].Value;
        return true;
    }
}

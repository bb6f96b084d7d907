using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// Catalog shape consumed by the descriptor projection: every topic is a catalog path
/// <c>{instanceId}/{topic}</c> answering the tags under its node, and every distinct node path a
/// per-tag template <c>{instanceId}/{nodePath}/[Tag:path]</c> whose tail is the tag name.
/// Templates are ordered longest node path first, so the most specific one wins at match time.
/// </summary>
internal static class CanaryCatalog
{
    public static CanaryCatalogResult Build(string instanceId, CanaryOptions opts, ILogger? log = null)
    {
        var bindingPaths = new HashSet<string>(StringComparer.Ordinal);
        var wireTemplates = new List<string>();
        var templates = new List<CanaryTemplate>();
        var resolutions = new Dictionary<string, CatalogResolution>(StringComparer.Ordinal);
        if (opts.Topics == null || opts.Topics.Count == 0) return new(bindingPaths, wireTemplates, templates, resolutions);

        var uniqueNodes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (topicName, topic) in opts.Topics)
        {
            if (string.IsNullOrEmpty(topicName) || topic == null)
            {
                log?.LogWarning("Canary instance '{Id}': empty topic key or null topic options in Topics — skipping.", instanceId);
                continue;
            }
            if (string.IsNullOrWhiteSpace(topic.NodePath))
            {
                log?.LogWarning("Canary instance '{Id}' topic '{Topic}': empty NodePath — skipping.", instanceId, topicName);
                continue;
            }
            var path = instanceId + "/" + topicName;
            if (!bindingPaths.Add(path))
            {
                log?.LogWarning("Canary instance '{Id}' topic '{Topic}': duplicate path; ignored.", instanceId, topicName);
                continue;
            }
            resolutions[path] = new CatalogResolution(topic.NodePath, topic.IncludeSubNodes, topicName);
            uniqueNodes.Add(topic.NodePath);
        }

        foreach (var node in uniqueNodes)
        {
            var template = CanaryTemplate.Build(instanceId, node);
            templates.Add(template);
            wireTemplates.Add(template.WireForm);
        }

        templates = templates.OrderByDescending(t => t.NodePath.Length).ToList();
        return new(bindingPaths, wireTemplates, templates, resolutions);
    }
}

/// <summary>
/// Outcome of catalog construction: the catalog paths, the wire templates for descriptors, the
/// compiled templates for matching, and each catalog path's node context.
/// </summary>
internal sealed record CanaryCatalogResult(
    HashSet<string> BindingPaths,
    List<string> WireTemplates,
    List<CanaryTemplate> Templates,
    Dictionary<string, CatalogResolution> Resolutions);

/// <summary>What a catalog path browses: the node, whether below it too, and the topic it came from.</summary>
internal readonly record struct CatalogResolution(string NodePath, bool IncludeSubNodes, string TopicName);

/// <summary>Compiled template — wire form for descriptors, regex for matching a tag path.</summary>
internal sealed class CanaryTemplate
{
    public string NodePath { get; }
    public string WireForm { get; }
    public Regex MatchRegex { get; }

    private CanaryTemplate(string nodePath, string wireForm, Regex matchRegex)
    {
        NodePath = nodePath;
        WireForm = wireForm;
        MatchRegex = matchRegex;
    }

    public static CanaryTemplate Build(string instanceId, string nodePath)
    {
        var wire = instanceId + "/" + nodePath + "/[Tag:path]";
        var regex = new StringBuilder("^")
            .Append(Regex.Escape(instanceId)).Append('/')
            .Append(Regex.Escape(nodePath)).Append('/')
            .Append("(?<Tag>").Append(TemplateParameterTypes.MatchPattern(TemplateParameterType.Path)).Append(")$")
            .ToString();
        return new(nodePath, wire, new(regex, RegexOptions.Compiled));
    }

    public bool TryMatch(string bindingPath, out string tag)
    {
        var m = MatchRegex.Match(bindingPath);
        if (!m.Success)
        {
            tag = string.Empty;
            return false;
        }
        tag = m.Groups["Tag"].Value;
        return true;
    }
}

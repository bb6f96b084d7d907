using System.Text;
using System.Text.RegularExpressions;
using Selravo.Atlas.Shared.Templates;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// One bundled (instance, dataset) collection with its surface template
/// and the bind-path regex pre-built. Surface templates are
/// <c>{instance}/{dataset}/[Tag:path]</c>; binding paths are
/// <c>{Instance.InstanceId}/{dataset}/{tag}</c>. The instance ID
/// and dataset tokens are escaped before being baked into
/// the regex, so instance IDs containing regex metacharacters such as dots
/// match literally rather than as regex wildcards.
/// </summary>
internal sealed class DatasetTemplate
{
    public string Dataset { get; }
    public string WireForm { get; }
    public Regex MatchRegex { get; }

    private DatasetTemplate(string dataset, string wireForm, Regex matchRegex)
    {
        Dataset = dataset;
        WireForm = wireForm;
        MatchRegex = matchRegex;
    }

    public static DatasetTemplate Build(string instanceId, string dataset)
    {
        // The wire form keeps the raw instance and dataset text; only the regex uses escaped text.
        var wireForm = $"{instanceId}/{dataset}/[Tag:path]";
        // The anchors force the whole binding path to match, so a path with extra text before the
        // instance ID or after the tag is rejected.
        var pattern = new StringBuilder("^")
            .Append(Regex.Escape(instanceId))
            .Append('/')
            .Append(Regex.Escape(dataset))
            .Append('/')
            .Append("(?<Tag>").Append(TemplateParameterTypes.MatchPattern(TemplateParameterType.Path)).Append(')')
            .Append('$')
            .ToString();
        var matcher = new Regex(pattern, RegexOptions.Compiled);
        return new DatasetTemplate(dataset, wireForm, matcher);
    }

    public bool TryMatch(string bindingPath, out string tag)
    {
        var match = MatchRegex.Match(bindingPath);
        if (!match.Success)
        {
            // On failure tag is set to the empty string, so callers never get null.
            tag = string.Empty;
            return false;
        }

        // "Tag" must stay the same as the group name written into the pattern in Build.
        tag = match.Groups["Tag"].Value;
        return true;
    }
}

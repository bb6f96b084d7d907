using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Selravo.Atlas.Shared.Templates;
using Selravo.Connect.InfoHub.Client;

namespace Selravo.Connect.InfoHub;

/// <summary>
/// A production tag that exists in no config table, so the one thing to carry from the catalog
/// is the syntactic shape, `{InstanceId}/{Kind}/{RootId}/[TagId:int]`. Carries the matcher the
/// grower classifies binding paths with.
/// </summary>
/// <param name="kind">The production tag kind the template was published for.</param>
/// <param name="rootId">The sub-node root the tag values come from.</param>
/// <param name="wireForm">The synthesis form — `{InstanceId}/{Kind}/{RootId}/[TagId:int]`.</param>
/// <param name="matchRegex">Its match regex — `^` + the form's segments + `$` — with one named `TagId` group binding the one unbound position. Compiled.</param>
internal sealed class InfoHubTagTemplate
{
    public InfoHubEntityKind Kind { get; }

    public int RootId { get; }

    public string WireForm { get; }

    public Regex MatchRegex { get; }

    /// <summary>
    /// Private so every instance comes from Build, keeping WireForm and MatchRegex describing the
    /// same path.
    /// </summary>
    private InfoHubTagTemplate(InfoHubEntityKind kind, int rootId, string wireForm, Regex matchRegex)
    {
        Kind = kind;
        RootId = rootId;
        WireForm = wireForm;
        MatchRegex = matchRegex;
    }

    /// <summary>Publishes the template form for the given production tag kind and root.</summary>
    /// <param name="instanceId">The InfoHub instance whose tags the template matches — segment one of every binding path it emits.</param>
    /// <param name="kind">The production tag kind — segment two.</param>
    /// <param name="rootId">The sub-node root — segment three.</param>
    public static InfoHubTagTemplate Build(string instanceId, InfoHubEntityKind kind, int rootId)
    {
        // The form interpolates the enum name and the current-culture rootId, while the regex
        // below uses the invariant culture; both must render the same text for the template to
        // match paths it emits.
        var form = $"{instanceId}/{kind}/{rootId}/[TagId:int]";

        // The matcher inverts that form: the fixed segments anchor, the TagId:int position is
        // the named capture a match reads the tag id from. Case-sensitive.
        var regex =
            new StringBuilder("^")
                .Append(Regex.Escape(instanceId)).Append('/')
                .Append(Regex.Escape(kind.ToString())).Append('/')
                .Append(Regex.Escape(rootId.ToString(CultureInfo.InvariantCulture))).Append('/')
                .Append("(?<TagId>").Append(TemplateParameterTypes.MatchPattern(TemplateParameterType.Int)).Append(")")
                .Append('$')
                .ToString();

        // RegexOptions.Compiled makes construction costly but each match cheap, which suits one
        // template tested against many binding paths.
        return new InfoHubTagTemplate(kind, rootId, form,
            new Regex(regex, RegexOptions.Compiled));
    }

    /// <summary>Whether the binding path matches this template, giving its TagId.</summary>
    /// <param name="bindingPath">The binding path to test against this template's match regex.</param>
    /// <param name="tagId">Out — the matched path's TagId; 0 when the path doesn't match.</param>
    public bool TryMatch(string bindingPath, out int tagId)
    {
        // Match is anchored at both ends, so a path with extra leading or trailing segments never
        // matches.
        var match = MatchRegex.Match(bindingPath);
        // A regex match alone does not guarantee a parse: digits beyond int range fail TryParse,
        // so that case also reports no match with tagId 0.
        if (!match.Success || !int.TryParse(match.Groups["TagId"].Value, out tagId))
        {
            tagId = 0;
            return false;
        }

        return true;
    }
}

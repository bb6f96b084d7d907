/*
 * Converts function inputs from the agent into persistence models, and renders stored function
 * definitions back out. BuildParameters and BuildOutput resolve type names against the scope and
 * build per-scope URIs under "param/" and "output/". The two anchor builders treat empty input
 * differently: on add, blank means keyless; on update, null means no change and an empty string
 * clears the anchor. The render methods go the other way, producing an anonymous result object, a
 * one-line summary or a markdown detail block.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Agent;

internal static class FunctionToolSupport
{
    /// <summary>
    /// Null or empty input gives an empty list, never null. Each parameter's label falls back to
    /// its name when none is given.
    /// </summary>
    public static IReadOnlyList<ParameterDefinition> BuildParameters(
        string scope,
        IReadOnlyList<FunctionParameterInput>? inputs)
    {
        if (inputs == null || inputs.Count == 0)
            return [];

        return inputs.Select(i => new ParameterDefinition(
            i.Name,
            UrnHelper.ResolveToUri(scope, i.Type),
            UrnHelper.BuildUri(scope, $"param/{i.Name}"),
            i.Required,                                 // caller-driven, defaults true
            i.Label ?? i.Name,
            i.Comment)).ToList();
    }

    /// <summary>
    /// Null or whitespace gives no anchor. Any other value keys the output Timestamp from that
    /// parameter's Timestamp, so "time" becomes time.Timestamp.
    /// </summary>
    public static FunctionAnchor? BuildAddAnchor(string? anchorParam)
    {
        if (string.IsNullOrWhiteSpace(anchorParam))
            return null;  // keyless on add

        return new FunctionAnchor(
            "Timestamp",
            [new AnchorInput(anchorParam, "Timestamp")]);
    }

    /// <summary>
    /// Only the empty string clears the anchor, giving an anchor with no inputs that DescribeAnchor
    /// reports as single-row. Whitespace-only text is kept as a parameter name, unlike in
    /// BuildAddAnchor.
    /// </summary>
    public static FunctionAnchor? BuildUpdateAnchor(string? anchorParam)
    {
        if (anchorParam == null)
            return null;  // no change

        if (anchorParam.Length == 0)
            return new FunctionAnchor("", []);  // "" clears it

        return new FunctionAnchor(
            "Timestamp",
            [new AnchorInput(anchorParam, "Timestamp")]);
    }

    /// <summary>
    /// A blank name gives no output even when a type is supplied.
    /// </summary>
    public static FunctionOutput? BuildOutput(string scope, string? name, string? type)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        return new FunctionOutput(
            name,
            UrnHelper.ResolveToUri(scope, type),
            UrnHelper.BuildUri(scope, $"output/{name}"),
            name);
    }

    public static object RenderFunctionResult(FunctionDefinition f) => new
    {
        uri = f.Uri,
        label = f.Label,
        comment = f.Comment,
        parameters = f.Parameters.Select(p => new
        {
            name = p.Name,
            type = p.Type,
            param_uri = p.PredicateUri,
            required = p.Required,
            label = p.Label
        }),
        output = f.Output == null ? null : new
        {
            name = f.Output.Name,
            type = f.Output.Type,
            uri = f.Output.PredicateUri
        },
        implementation = f.Implementation?.Body,
        anchor = f.Anchor
    };

    /// <summary>
    /// The shown type falls back from the output type to ReturnType, then to "none".
    /// </summary>
    public static string RenderFunctionSummary(FunctionDefinition f) =>
        $"- **{ExtractLocalName(f.Uri)}**: output {f.Output?.Type ?? f.ReturnType ?? "none"} ({f.Parameters.Count} params)";

    public static string RenderFunctionDetail(FunctionDefinition f)
    {
        var paramLines = f.Parameters.Count == 0
            ? "  (none)"
            : string.Join("\n", f.Parameters.Select(p =>
                $"  - {p.Name}: {p.Type ?? "unknown"} [{p.PredicateUri}]{(p.Required ? "" : " (optional)")}"));

        var outputLine = f.Output != null
            ? $"{f.Output.Name}: {f.Output.Type ?? "unknown"} [{f.Output.PredicateUri}]"
            : "none";

        return $"**{ExtractLocalName(f.Uri)}**\n" +
            $"- Label: {f.Label ?? "none"}\n" +
            $"- Comment: {f.Comment ?? "none"}\n" +
            $"- Parameters:\n{paramLines}\n" +
            $"- Output: {outputLine}\n" +
            $"- Anchor: {DescribeAnchor(f.Anchor)}\n" +
            $"- Implementation:\n```csharp\n{f.Implementation?.Body ?? ""}\n```";
    }

    private static string DescribeAnchor(FunctionAnchor? anchor)
    {
        if (anchor == null || anchor.Inputs.Count == 0)
            return "none (single-row)";

        var from = string.Join(", ", anchor.Inputs.Select(i => i.ParameterName + "." + i.InputField));
        return $"output {anchor.OutputField} <- {from}";
    }

    /// <summary>
    /// Returns the text after the last colon, so "atlas:scope:sum" gives "sum". A URI with no colon
    /// is returned whole.
    /// </summary>
    private static string ExtractLocalName(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return "none";
        var colonIndex = uri.LastIndexOf(':');
        return colonIndex < 0 ? uri : uri[(colonIndex + 1)..];
    }
}

using System.Text.Json;

namespace Selravo.Connect.IETF.Http.Http;

/// <summary>
/// Carries resolved values available to templates at request time.
/// </summary>
internal sealed class TemplateContext
{
    /// <summary>
    /// Shared default with every dictionary empty and no time bounds; since all properties are
    /// init-only, callers derive variants through the With methods instead of mutating it.
    /// </summary>
    public static readonly TemplateContext Empty = new();

    /// <summary>Step results keyed by step name — used by the steps.{name}.{path} template token.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Steps { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>();

    /// <summary>Chain step results keyed by step name — used by the chain.{name}.{path} template token.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Chain { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>();

    /// <summary>Connector request params keyed by name — used by the params.{name} template token.</summary>
    public IReadOnlyDictionary<string, string> Params { get; init; } = new Dictionary<string, string>();

    /// <summary>Connector variables keyed by name — used by the vars.{key} template token.</summary>
    public IReadOnlyDictionary<string, string> Vars { get; init; } = new Dictionary<string, string>();

    /// <summary>Start timestamp bound for this request.</summary>
    public string? From { get; init; }

    /// <summary>End timestamp bound for this request.</summary>
    public string? To { get; init; }

    /// <summary>
    /// Returns a copy that differs only in Chain; every other property, including FanOutItem, must
    /// be copied here or it is silently dropped when a chain runs.
    /// </summary>
    public TemplateContext WithChain(IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> chain) =>
        new()
        {
            Steps = Steps,
            Chain = chain,
            Params = Params,
            Vars = Vars,
            From = From,
            To = To,
            FanOutItem = FanOutItem
        };

    /// <summary>Current element of the endpoint's <c>fanOut</c> source array ([fanout.item]).</summary>
    public JsonElement? FanOutItem { get; init; }

    /// <summary>
    /// Returns a copy that differs only in FanOutItem, so each fan-out element resolves against its
    /// own context while sharing the rest.
    /// </summary>
    public TemplateContext WithFanOutItem(JsonElement item) =>
        new()
        {
            Steps = Steps,
            Chain = Chain,
            Params = Params,
            Vars = Vars,
            From = From,
            To = To,
            FanOutItem = item
        };
}

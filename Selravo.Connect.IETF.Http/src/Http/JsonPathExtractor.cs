using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Path;

namespace Selravo.Connect.IETF.Http.Http;

/// <summary>
/// Thin wrapper over JsonPath.Net. Compiles expressions on demand and caches them;
/// callers get back the JSON of each node an expression resolves to as a
/// <see cref="JsonElement"/> so the timestamp/value parsers can operate over a stable
/// System.Text.Json surface.
/// </summary>
internal sealed class JsonPathExtractor
{
    /// <summary>
    /// Cloned so the element outlives its document; every unmatched or JSON-null slot shares this
    /// one instance.
    /// </summary>
    public static readonly JsonElement NullElement = JsonDocument.Parse("null").RootElement.Clone();
    /// <summary>
    /// Ordinal keys mean expressions differing only in case or whitespace compile and cache
    /// separately. The dictionary is not synchronized, so one instance must not be shared across
    /// threads.
    /// </summary>
    private readonly Dictionary<string, JsonPath> _cache = new(StringComparer.Ordinal);

    private JsonPath Compile(string expression)
    {
        if (!_cache.TryGetValue(expression, out var compiled))
        {
            compiled = JsonPath.Parse(expression);
            _cache[expression] = compiled;
        }
        return compiled;
    }

    /// <summary>
    /// Evaluate <paramref name="expression"/> against <paramref name="root"/> and return every
    /// matched node's JSON representation as a <see cref="JsonElement"/>. An empty array means
    /// the expression matched nothing.
    /// </summary>
    public JsonElement[] ExtractArray(JsonElement root, string expression)
    {
        // Re-parses the element's raw text into a mutable node tree on every call, because
        // JsonPath.Net evaluates JsonNode rather than JsonElement.
        var node = JsonNode.Parse(root.GetRawText());
        var result = Compile(expression).Evaluate(node!);
        if (result.Matches is null || result.Matches.Count == 0)
        {
            return [];
        }
        var parsed = new JsonElement[result.Matches.Count];
        for (var i = 0; i < result.Matches.Count; i++)
        {
            var match = result.Matches[i];
            // A JSON null match arrives as a null node; it keeps its slot so indexes stay aligned
            // with the other paths' matches.
            if (match.Value is null)
            {
                parsed[i] = NullElement;
                continue;
            }
            var doc = JsonDocument.Parse(match.Value.ToJsonString());
            // Clone detaches the element from the temporary document so the returned array stays
            // valid after this method.
            parsed[i] = doc.RootElement.Clone();
        }
        return parsed;
    }

    /// <summary>Returns the first match or null when there are none.</summary>
    public JsonElement? ExtractFirst(JsonElement root, string expression)
    {
        var arr = ExtractArray(root, expression);
        return arr.Length == 0 ? null : arr[0];
    }

    /// <summary>
    /// Convenience for extracting a single scalar as a string. Returns null when the
    /// match is absent or resolves to JSON null. Numbers and booleans are emitted via
    /// JsonElement.GetRawText so the caller's type-specific parser sees a clean string.
    /// </summary>
    public string? ExtractScalar(JsonElement root, string expression)
    {
        var match = ExtractFirst(root, expression);
        if (match is null)
        {
            return null;
        }

        // Objects and arrays yield null here, the same as an absent match.
        return match.Value.ValueKind switch
        {
            JsonValueKind.String => match.Value.GetString(),
            JsonValueKind.Number => match.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }
}

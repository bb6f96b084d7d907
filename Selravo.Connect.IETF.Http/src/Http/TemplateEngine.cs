using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selravo.Connect.IETF.Http.Http;

internal static class TemplateEngine
{
    // Matches [token.path] and [token] placeholders.
    private static readonly Regex _placeholder = new(@"\[([A-Za-z_$][^\[\]]*)\]", RegexOptions.Compiled);

    /// <summary>
    /// Resolves all [placeholder] tokens in a template string against the given context.
    /// A token that cannot be resolved is replaced by an empty string.
    /// </summary>
    public static string Resolve(string template, TemplateContext ctx) =>
        _placeholder.Replace(template, m => ResolveMatch(m.Groups[1].Value, ctx) ?? "");

    /// <summary>
    /// If the entire template is a single placeholder ([token.path]) that resolves to
    /// structured data, returns that JsonElement so it can be embedded as a nested JSON
    /// value rather than a flattened string. Returns null for literal strings, mixed
    /// templates, or unresolvable tokens.
    /// </summary>
    public static JsonElement? TryResolveElement(string template, TemplateContext ctx)
    {
        // Surrounding whitespace is ignored, so " [steps.a.b] " still embeds as structured data.
        var trimmed = template.Trim();
        if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']')) return null;
        // A template like "[a] and [b]" also passes the bracket check, but the inner text "a] and
        // [b" matches no token, so it falls back to string resolution.
        var inner = trimmed[1..^1];
        return ResolveToElement(inner, ctx);
    }

    /// <summary>
    /// Resolves a dictionary of template strings (e.g. request body) against the context.
    /// A whole-value placeholder that resolves to structured data is embedded as a nested
    /// object/array; everything else is flattened to its string representation.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> ResolveBody(
        Dictionary<string, string> body, TemplateContext ctx)
    {
        var result = new Dictionary<string, object?>(body.Count);
        foreach (var (key, value) in body)
        {
            var element = TryResolveElement(value, ctx);
            // Boxing the JsonElement keeps arrays and objects nested when the body is serialized;
            // a string result would be quoted JSON text.
            result[key] = element.HasValue ? element.Value : (object?)Resolve(value, ctx);
        }
        return result;
    }

    /// <summary>
    /// Appends resolved key=value query params to a URL, preserving any existing query string.
    /// </summary>
    public static string AppendQueryParams(string url, IReadOnlyDictionary<string, string> @params, TemplateContext ctx)
    {
        if (@params.Count == 0) return url;
        var sb = new System.Text.StringBuilder(url);
        // Existing query strings are extended with '&' rather than starting a second '?'.
        sb.Append(url.Contains('?') ? '&' : '?');
        var first = true;
        foreach (var (name, value) in @params)
        {
            if (!first) sb.Append('&');
            sb.Append(Uri.EscapeDataString(name));
            sb.Append('=');
            // Names and resolved values are percent-escaped, so a value of "a b&c" is sent as
            // "a%20b%26c".
            sb.Append(Uri.EscapeDataString(Resolve(value, ctx)));
            first = false;
        }
        return sb.ToString();
    }

    private static string? ResolveMatch(string key, TemplateContext ctx)
    {
        var element = ResolveToElement(key, ctx);
        if (element.HasValue) return ElementToString(element.Value);

        // Reached only when the element lookup fails; since from and to are already handled there,
        // this fallback returns the same values or null.
        return key switch
        {
            "from" => ctx.From,
            "to"   => ctx.To,
            _      => null,
        };
    }

    /// <summary>
    /// Resolves a token path (without surrounding brackets) to its JsonElement value.
    /// This is the core lookup shared by all resolution paths — string flattening,
    /// element-level substitution and body embedding — so every token reifies to one
    /// JsonElement whose string and JSON views agree.
    /// </summary>
    private static JsonElement? ResolveToElement(string key, TemplateContext ctx)
    {
        // Splitting into at most three parts keeps dots inside the path, so
        // "steps.login.data.token" looks up key "data.token" in step "login".
        var parts = key.Split('.', 3);

        switch (parts[0])
        {
            case "steps":
                if (parts.Length == 3 &&
                    ctx.Steps.TryGetValue(parts[1], out var stepVals) &&
                    stepVals.TryGetValue(parts[2], out var sv))
                    return sv;
                break;

            case "chain":
                if (parts.Length == 3 &&
                    ctx.Chain.TryGetValue(parts[1], out var chainVals) &&
                    chainVals.TryGetValue(parts[2], out var cv))
                    return cv;
                break;

            case "params":
                // Params and vars take exactly one name segment; "params.a.b" resolves to nothing.
                if (parts.Length == 2 && ctx.Params.TryGetValue(parts[1], out var pv))
                    return StringElement(pv);
                break;

            case "vars":
                if (parts.Length == 2 && ctx.Vars.TryGetValue(parts[1], out var vv))
                    return StringElement(vv);
                break;

            case "fanout":
                if (parts.Length == 2 && parts[1] == "item")
                    return ctx.FanOutItem;
                break;

            // Time-bound aliases
            case "from":
                return ctx.From is { } f ? StringElement(f) : null;
            case "to":
                return ctx.To is { } t ? StringElement(t) : null;
        }

        return null;
    }

    /// <summary>
    /// Null becomes an empty string and numbers keep their raw text, so 1.50 stays "1.50"; objects
    /// and arrays flatten to their JSON text.
    /// </summary>
    private static string ElementToString(JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String  => el.GetString() ?? "",
            JsonValueKind.Number  => el.GetRawText(),
            JsonValueKind.True    => "true",
            JsonValueKind.False   => "false",
            JsonValueKind.Null    => "",
            _                     => el.GetRawText()
        };

    /// <summary>
    /// Wraps an already-flattened string (e.g. a watermark) as a JSON string element so
    /// literal string values participate in element-level resolution on the same footing
    /// as SSE objects and structured fan-out items.
    /// </summary>
    private static JsonElement StringElement(string value)
    {
        // Encoding before parsing escapes quotes and control characters, so any string yields a
        // valid JSON string element; Clone keeps it usable after the document is disposed.
        using var doc = JsonDocument.Parse($"\"{JsonEncodedText.Encode(value)}\"");
        return doc.RootElement.Clone();
    }
}

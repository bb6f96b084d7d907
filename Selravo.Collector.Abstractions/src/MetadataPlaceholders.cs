using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Reusable placeholder parser for <c>[[source:key]]</c> metadata tokens.
/// Supports structured sources (<c>topic</c>, <c>payload</c>) and plain
/// dictionary placeholders (<c>[[key]]</c>, <c>[key]</c>).
/// </summary>
public static partial class MetadataPlaceholders
{
    /// <summary>
    /// Placeholder source prefix that resolves a value from the parsed topic segments
    /// (<c>[[topic:key]]</c>).
    /// </summary>
    public const string TopicSource = "topic";

    /// <summary>
    /// Placeholder source prefix that walks the parsed payload JSON
    /// (<c>[[payload:path]]</c>), using <c>.</c> as the nested-property separator.
    /// </summary>
    public const string PayloadSource = "payload";

    /// <summary>
    /// The content excludes brackets, so "[[a]]" matches but "[[[a]]]" or "[[a]b]]" do not and stay
    /// literals.
    /// </summary>
    [GeneratedRegex(@"^\[\[(?<content>[^\[\]]+)\]\]$")]
    private static partial Regex DoubleBracketRegex();

    /// <summary>
    /// A single bracket pair with no nested brackets; "[]" does not match because the body needs at
    /// least one character.
    /// </summary>
    [GeneratedRegex(@"^\[([^\[\]]+)\]$")]
    private static partial Regex PlaceholderRegex();

    /// <summary>
    /// Replaces placeholders in metadata fields using data from a JSON message and/or MQTT topic segments.
    /// </summary>
    /// <param name="fields">Dictionary of field names and their placeholder or literal values.</param>
    /// <param name="topicSegments">Dictionary of topic segments parsed from the MQTT topic.</param>
    /// <param name="json">JSON element from the message body, if the message was JSON. Null if no JSON payload.</param>
    /// <param name="subscription">Subscription name, used to provide context on placeholder resolution errors.</param>
    /// <returns>A case-insensitive dictionary with placeholders replaced by their corresponding values from topicSegments or json.</returns>
    /// <exception cref="MetadataPlaceholderException"> when a <c>[[source:key]]</c> placeholder uses an unrecognised source prefix.</exception>
    public static Dictionary<string, string> Replace(
        Dictionary<string, string> fields,
        Dictionary<string, string> topicSegments,
        JsonElement? json = null,
        string? subscription = null)
    {
        // The result ignores key case even when the input dictionary does not; input keys
        // differing only by case overwrite each other, and the last one enumerated wins.
        Dictionary<string, string> replaced = new(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, string> field in fields)
        {
            replaced[field.Key] = ResolveFieldValue(field.Key, field.Value, json, topicSegments, subscription);
        }

        return replaced;
    }

    /// <summary>
    /// Resolves a raw metadata field string to its actual value by checking if it's a
    /// placeholder and the surface it targets. Unknown sources raise
    /// <see cref="MetadataPlaceholderException"/> instead of silently falling back, so a
    /// typo in <c>[[sorce:MyId]]</c> surfaces immediately rather than substituting the
    /// literal string.
    /// <para>
    /// The fallback path keeps the dictionary placeholder contract:
    /// topic segments are checked before payload JSON.
    /// </para>
    /// </summary>
    /// <param name="field">The metadata field name (variable name from metadata dictionary).</param>
    /// <param name="input">The raw value, which may be a placeholder or a literal.</param>
    /// <param name="json">Pre-parsed JSON message body (if messages are JSON), else null.</param>
    /// <param name="topicSegments">Parsed topic path segments.</param>
    /// <param name="subscription">Subscription name, used to attach context to errors.</param>
    /// <returns>The resolved value, or the original input if it is not a placeholder.</returns>
    /// <exception cref="MetadataPlaceholderException"> when the placeholder names an unrecognised source.</exception>
    public static string ResolveFieldValue(
        string field,
        string input,
        JsonElement? json,
        Dictionary<string, string> topicSegments,
        string? subscription = null)
    {
        // Double brackets are first reduced to single, so "[[topic:site]]" and "[topic:site]"
        // parse identically; anything else is returned verbatim.
        if (!TryParseCore(NormalizeDoubleBracket(input), out string key, out string source, out bool hasPrefix))
        {
            return input;
        }

        // Runs before any lookup, so an unknown prefix throws even when the key would have
        // resolved.
        EnsureKnownSource(field, input, source, hasPrefix, subscription);

        if (source.Equals(TopicSource, StringComparison.OrdinalIgnoreCase))
        {
            // A missing topic key yields empty rather than falling back to the payload; only the
            // unprefixed form falls back.
            return topicSegments.TryGetValue(key, out var topicValue) ? topicValue : string.Empty;
        }

        // Source comparison ignores case, so "[[Payload:x]]" is accepted, matching
        // EnsureKnownSource.
        if (source.Equals(PayloadSource, StringComparison.OrdinalIgnoreCase))
        {
            return ResolveFromJson(key, json);
        }

        // Default lookup order: topicSegments first, then JSON payload
        if (topicSegments.TryGetValue(key, out var defaultTopicValue))
        {
            return defaultTopicValue;
        }

        return ResolveFromJson(key, json);
    }

    /// <summary>
    /// Reduces a value of the form <c>[[content]]</c> to the single-bracket form
    /// <c>[content]</c> parsed by <see cref="TryParse"/>; any other value is returned unchanged.
    /// </summary>
    /// <param name="field">The raw input value, optionally in <c>[[…]]</c> form.</param>
    /// <returns>The single-bracket form when the input matches <c>[[content]]</c>; otherwise the input unmodified.</returns>
    public static string NormalizeDoubleBracket(string field)
    {
        var match = DoubleBracketRegex().Match(field);
        return match.Success
            ? "[" + match.Groups["content"].Value + "]"
            : field;
    }

    /// <summary>
    /// Parses a single-bracket placeholder (<c>[source:key]</c> or <c>[key]</c>) into its
    /// source and key.
    /// </summary>
    /// <param name="field">The placeholder in single-bracket form.</param>
    /// <param name="key">The key extracted from the placeholder body, or <see cref="string.Empty"/> when not a placeholder.</param>
    /// <param name="source">
    /// The parsed source. Empty when the body has no <c>:</c>,
    /// otherwise the text before the first <c>:</c>.
    /// </param>
    /// <returns>True if the input is a single-bracket placeholder; false otherwise.</returns>
    public static bool TryParse(string field, out string key, out string source)
        => TryParseCore(field, out key, out source, out _);

    private static bool TryParseCore(string field, out string key, out string source, out bool hasPrefix)
    {
        hasPrefix = false;

        var match = PlaceholderRegex().Match(field);
        if (!match.Success)
        {
            key = string.Empty;
            source = string.Empty;
            return false;
        }

        // Only the first colon splits, so "[payload:a:b]" gives source "payload" and key "a:b".
        var body = match.Groups[1].Value;
        var colonIndex = body.IndexOf(':');
        if (colonIndex >= 0)
        {
            hasPrefix = true;
            // An empty prefix such as "[:key]" still sets hasPrefix, so EnsureKnownSource rejects
            // it as an unknown source.
            source = body[..colonIndex];
            key = body[(colonIndex + 1)..];
        }
        else
        {
            source = string.Empty;
            key = body;
        }

        return true;
    }

    /// <summary>
    /// Attempts to retrieve a nested property from a JSON element using property access
    /// notation. Path segments are separated by dots and the property names match
    /// the keys in the JSON object structure exactly (case-sensitive).
    /// </summary>
    /// <param name="jsonElement">The root JSON element to traverse.</param>
    /// <param name="path">Dot-separated path segments denoting the nested property (e.g. `sensor.temperature`).</param>
    /// <param name="value">Output parameter containing the retrieved JSON element when the path exists.</param>
    /// <returns>True when the full path is found on the provided JSON root; otherwise false.</returns>
    public static bool TryGetNestedProperty(JsonElement jsonElement, string path, out JsonElement value)
    {
        var currentElement = jsonElement;

        // Each dot starts a segment, so "a..b" or a trailing dot looks up an empty property name
        // and normally fails; array elements cannot be reached.
        foreach (var segment in path.Split('.'))
        {
            // Checking for Object first avoids TryGetProperty throwing when an intermediate value
            // is a number, string or array.
            if (currentElement.ValueKind == JsonValueKind.Object && currentElement.TryGetProperty(segment, out var nextElement))
            {
                currentElement = nextElement;
            }
            else
            {
                value = default;
                return false;
            }
        }

        value = currentElement;
        return true;
    }

    /// <summary>
    /// Converts a JSON element into its string representation while avoiding null values.
    /// Strings are returned unescaped; other kinds use <see cref="JsonElement.ToString"/>.
    /// </summary>
    public static string JsonElementToString(JsonElement jsonVal)
    {
        // GetString gives the unescaped text; the ToString branch gives raw JSON for objects and
        // arrays and "true" or "false" for booleans.
        return jsonVal.ValueKind == JsonValueKind.String
            ? jsonVal.GetString() ?? string.Empty
            : jsonVal.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Resolves a key as a dot-separated path against the payload JSON. Returns
    /// <see cref="string.Empty"/> when no JSON was supplied or the property path is missing.
    /// </summary>
    private static string ResolveFromJson(string key, JsonElement? json)
    {
        // A missing payload and a missing path both yield empty, so metadata never holds null.
        return json != null && MetadataPlaceholders.TryGetNestedProperty(json.Value, key, out var jsonVal)
            ? MetadataPlaceholders.JsonElementToString(jsonVal)
            : string.Empty;
    }

    private static void EnsureKnownSource(string field, string value, string source, bool hasPrefix, string? subscription)
    {
        // Untyped placeholders (no prefix) resolve against topic first, then payload.
        // Typed placeholders must use one of the recognised source keywords.
        if (!hasPrefix) return;
        if (source.Equals(TopicSource, StringComparison.OrdinalIgnoreCase)) return;
        if (source.Equals(PayloadSource, StringComparison.OrdinalIgnoreCase)) return;

        throw new MetadataPlaceholderException(field, value, source, subscription);
    }

    /// <summary>
    /// Validates a metadata field dictionary at configuration time. Each value within the map iteration is:
    /// - Checked against its format `[[key]]`, `[key]`, or `[source:key]` (with optional double brackets).
    /// - Validates it for unrecognized source prefixes against known fields.
    /// </summary>
    /// <param name="fields">The metadata dictionary to validate.</param>
    /// <param name="subscription">Subscription name for provenance in error messages.</param>
    /// <exception cref="MetadataPlaceholderException">Thrown when a metadata value formatting issue is found early in the process.</exception>
    public static void Validate(
        Dictionary<string, string>? fields,
        string? subscription = null)
    {
        if (fields is null)
        {
            return;
        }

        foreach (KeyValuePair<string, string> field in fields)
        {
            // Uses the same parsing as resolution, so any value accepted here cannot later raise
            // for an unknown prefix at runtime; keys are not checked because they are only known
            // per message.
            if (!TryParseCore(NormalizeDoubleBracket(field.Value), out _, out string source, out bool hasPrefix))
            {
                continue;
            }

            EnsureKnownSource(field.Key, field.Value, source, hasPrefix, subscription);
        }
    }
}

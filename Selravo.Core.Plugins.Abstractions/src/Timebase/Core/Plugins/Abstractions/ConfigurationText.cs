using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Reads one key of a plugin's configuration as the text the plugin's settings page stores it as.
/// </summary>
/// <remarks>
/// <para>
/// Configuration flattens a JSON object into <c>:</c>-delimited keys, and an array becomes children
/// keyed <c>0</c>, <c>1</c>, …. Reading a flat <c>Value</c> is therefore right for ordinary keys and
/// wrong whenever the key holds an object or an array: such a key has no value of its own.
/// </para>
/// <para>
/// This helper unifies the two shapes. A leaf section yields its <c>Value</c> untouched; a section
/// with children is re-rendered as JSON with index keys restored to <see cref="JsonArray"/>s. A
/// section that has neither a value nor children is reported absent.
/// </para>
/// </remarks>
public static class ConfigurationText
{
    /// <summary>
    /// The text the key holds: the raw <c>Value</c> for a leaf, re-rendered JSON for an object or
    /// array, or <c>null</c> when nothing at that key carries content.
    /// </summary>
    public static string? Of(IConfiguration configuration, string key)
    {
        // A missing key is not an error; GetSection gives back an empty section, which ends up as
        // null below.
        ArgumentNullException.ThrowIfNull(configuration);

        var section = configuration.GetSection(key);
        // A section that has its own value is returned as that value even if it also has children,
        // and an empty string counts as a value.
        if (section.Value is { } leaf)
        {
            return leaf;
        }

        return section.GetChildren().Any()
            ? Render(section).ToJsonString()
            : null;
    }

    private static JsonNode Render(IConfigurationSection section)
    {
        var children = section.GetChildren().ToList();
        if (children.Count == 0)
        {
            // A nested leaf without a value becomes the JSON string "", never JSON null.
            return JsonValue.Create(section.Value ?? string.Empty)!;
        }

        // NumberStyles.None rejects signs and whitespace, so keys such as "-1" or " 0" mark the
        // section as an object. Keys "1", "0", "2" form an array; keys "0", "2" form an object.
        var indices = children.Select(c => int.TryParse(
            c.Key,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var index) ? index : -1).ToList();

        // The configuration binder's own array test: every child keyed 0..n-1, whatever the
        // provider order they arrived in.
        if (indices.All(i => i >= 0)
            && indices.Order().SequenceEqual(Enumerable.Range(0, children.Count)))
        {
            var array = new JsonArray();
            // int.Parse cannot throw here because every key parsed in the test above.
            foreach (var child in children.OrderBy(c => int.Parse(c.Key, CultureInfo.InvariantCulture)))
            {
                array.Add(Render(child));
            }

            return array;
        }

        var obj = new JsonObject();
        foreach (var child in children)
        {
            // Object members keep the order the provider gave them.
            obj[child.Key] = Render(child);
        }

        return obj;
    }
}

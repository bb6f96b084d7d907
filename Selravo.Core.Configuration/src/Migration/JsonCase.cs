using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// Member access on a JSON object that matches keys the way configuration binding does: the exact
/// spelling first, else the first key that differs only in case.
/// </summary>
public static class JsonCase
{
    /// <summary>The key the object actually uses for <paramref name="key"/>, or null when it has none.</summary>
    public static string? KeyOf(JsonObject node, string key)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (node.ContainsKey(key))
            return key;

        foreach (var (name, _) in node)
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                return name;

        return null;
    }

    /// <summary>The value under <paramref name="key"/>, or null when there is none.</summary>
    public static JsonNode? Get(JsonObject node, string key)
        => KeyOf(node, key) is { } actual ? node[actual] : null;

    /// <summary>Whether the object carries <paramref name="key"/> in any spelling.</summary>
    public static bool Contains(JsonObject node, string key) => KeyOf(node, key) is not null;

    /// <summary>Removes the member and hands back its value, free to be attached elsewhere.</summary>
    public static JsonNode? Detach(JsonObject node, string key)
    {
        if (KeyOf(node, key) is not { } actual)
            return null;

        var value = node[actual];
        node.Remove(actual);
        return value;
    }

    /// <summary>Removes the member in whatever spelling it has; false when there was none.</summary>
    public static bool Remove(JsonObject node, string key)
        => KeyOf(node, key) is { } actual && node.Remove(actual);
}

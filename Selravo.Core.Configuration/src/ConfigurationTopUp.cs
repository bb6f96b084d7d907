using System.Text.Json.Nodes;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration;

/// <summary>
/// What a configuration top-up produced: the file it would leave behind and the keys it added from the
/// shipped defaults.
/// </summary>
/// <remarks>
/// A plan, not a write - so a test reads it without touching a file, and applying it reduces to a
/// file write at one call site.
/// </remarks>
/// <param name="Json">The rewritten document, or the on-disk text unchanged when nothing was added.</param>
/// <param name="AddedKeys">
/// The colon paths that were added, in document order. Empty when the on-disk file already held
/// everything.
/// </param>
public sealed record ToppedUpConfiguration(string Json, IReadOnlyList<string> AddedKeys);


/// <summary>
/// Adds shipped default keys missing from an operator's file without overwriting any value already
/// there.
/// </summary>
public static class ConfigurationTopUp
{
    /// <summary>
    /// Both documents must have a JSON object at the root; otherwise Parse throws
    /// InvalidOperationException.
    /// </summary>
    public static ToppedUpConfiguration Apply(string baseJson, string onDiskJson)
    {
        ArgumentNullException.ThrowIfNull(baseJson);
        ArgumentNullException.ThrowIfNull(onDiskJson);

        var shipped = Parse(baseJson, "base");
        var target = Parse(onDiskJson, "on-disk");
        var added = Fill(shipped, target);

        // Nothing added is no rewrite at all, so the caller can keep the file byte-for-byte.
        return added.Count == 0
            ? new ToppedUpConfiguration(onDiskJson, Array.Empty<string>())
            : new ToppedUpConfiguration(
                target.ToJsonString(ConfigurationJson.WriteOptions), added);
    }

    /// <summary>
    /// Fills <paramref name="shipped"/> into <paramref name="target"/> only when the gate section is
    /// present in <paramref name="target"/> as an object; otherwise adds nothing.
    /// </summary>
    /// <remarks>
    /// Only an object-valued gate section enables the fill. A scalar value at the gate's own key is
    /// the wrong shape to bind, so it stops a top-up just as an absent section does.
    /// </remarks>
    public static IReadOnlyList<string> FillWhenPresent(
        JsonObject shipped, JsonObject target, string gateSection)
    {
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentNullException.ThrowIfNull(target);

        // The gate lookup is case-insensitive via JsonCase, in step with Fill's own key matching.
        return JsonCase.Get(target, gateSection) is JsonObject
            ? Fill(shipped, target) : Array.Empty<string>();
    }

    /// <summary>
    /// Adds to <paramref name="target"/> every key that <paramref name="shipped"/> declares and that
    /// <paramref name="target"/> does not, recursively - including inside object-valued settings that
    /// are present in both - returning the colon paths added. <paramref name="target"/> is mutated; a
    /// value already present is never overwritten.
    /// </summary>
    /// <remarks>
    /// Keys are matched case-insensitively; a file that holds a shipped key under another case keeps
    /// its own spelling. Only object-valued collisions are recursed into.
    /// </remarks>
    public static IReadOnlyList<string> Fill(JsonObject shipped, JsonObject target)
    {
        var added = new List<string>();
        // Argument order flips here: the private overload takes target first.
        Fill(target, shipped, string.Empty, added);
        return added;
    }

    private static void Fill(
        JsonObject target, JsonObject shipped, string prefix, List<string> added)
    {
        foreach (var setting in shipped)
        {
            // Matching ignores case so "pulse" on disk and "Pulse" shipped count as one key rather
            // than both being kept.
            var existing = MatchingKey(target, setting.Key);

            if (existing is null)
            {
                // Cloned because a JsonNode can have only one parent; attaching the shipped node
                // itself would throw.
                target[setting.Key] = setting.Value?.DeepClone();
                // Paths use the shipped spelling for a new key but the on-disk spelling for its
                // parents, e.g. "Pulse:Cert:Install".
                added.Add(prefix + setting.Key);
            }
            else if (target[existing] is JsonObject targetChild && setting.Value is JsonObject shippedChild)
            {
                // A scalar or array on either side stops recursion, so an operator's differently
                // shaped value is left whole.
                Fill(targetChild, shippedChild, prefix + existing + ":", added);
            }
        }
    }

    /// <summary>The target's own spelling of <paramref name="shippedKey"/>, when the two are the same key.</summary>
    private static string? MatchingKey(JsonObject target, string shippedKey)
    {
        foreach (var setting in target)
        {
            if (string.Equals(setting.Key, shippedKey, StringComparison.OrdinalIgnoreCase))
            {
                return setting.Key;
            }
        }

        return null;
    }

    private static JsonObject Parse(string json, string side) =>
        JsonNode.Parse(json, nodeOptions: null, ConfigurationJson.ReadOptions) as JsonObject
        ?? throw new InvalidOperationException(
            $"the {side} configuration document cannot be topped up: its root is not a JSON object, " +
            "so there are no keys to add by name.");
}

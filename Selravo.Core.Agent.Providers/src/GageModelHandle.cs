using System.Text.RegularExpressions;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// A Gage model handle scoped to the Pulse endpoint that issued it: ("providerId", "logicalModelId").
/// <para>
/// The endpoint identity is implicit here because a registry instance is bound to exactly one endpoint.
/// </para>
/// </summary>
public readonly partial record struct GageModelHandle(string ProviderId, string LogicalModelId)
{
    // Lowercase URL-segment-safe id: starts with a lowercase letter or digit, then letters, digits, or hyphens.
    [GeneratedRegex("^[a-z0-9][a-z0-9-]*$")]
    private static partial Regex IdPattern();

    /// <summary>True when <paramref name="id"/> is a valid provider or model id (lowercase URL-segment safe).</summary>
    public static bool IsValidId(string? id) => !string.IsNullOrEmpty(id) && IdPattern().IsMatch(id);

    /// <summary>
    /// Parses a canonical <c>"providerId/logicalModelId"</c> handle split on the first '/'. Returns false for a null, empty,
    /// unsplittable, or invalid handle, so callers can substitute a default or report a specific error.
    /// </summary>
    public static bool TryParse(string? handle, out GageModelHandle result)
    {
        result = default;
        if (string.IsNullOrEmpty(handle)) return false;
        // Only the first '/' splits, so "a/b/c" gives provider "a" and model "b/c", which then
        // fails IsValidId because '/' is outside the id pattern.
        var separator = handle.IndexOf('/');
        if (separator < 0) return false; // not endpoint-namespaced; reject rather than guess
        // A leading '/' leaves an empty provider and a trailing '/' an empty model; both fail
        // IsValidId, so "/x" and "x/" are rejected.
        var provider = handle[..separator];
        var model = handle[(separator + 1)..];
        // Both segments must match the lowercase pattern, so "OpenAI/gpt" is rejected rather than
        // lowercased: handles are compared ordinally elsewhere.
        if (!IsValidId(provider) || !IsValidId(model)) return false;
        result = new GageModelHandle(provider, model);
        return true;
    }

    /// <summary>Parses a canonical handle, throwing <see cref="FormatException"/> when it is not valid.</summary>
    public static GageModelHandle Parse(string handle) =>
        TryParse(handle, out var result) ? result : throw new FormatException($"'{handle}' is not a valid Gage model handle (expected 'providerId/logicalModelId' with lowercase URL-safe segments).");
}

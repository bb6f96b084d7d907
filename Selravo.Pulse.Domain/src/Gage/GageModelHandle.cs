/*
 * Parses and validates "providerId/logicalModelId" handles. Parse calls TryParse and turns a false
 * result into a FormatException that names the rejected text.
 */
using System.Text.RegularExpressions;

namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// Addresses a model by provider and logical model. Handle syntax is <c>providerId/logicalModelId</c>.
/// </summary>
public readonly partial record struct GageModelHandle(string ProviderId, string LogicalModelId)
{
    /// <summary>
    /// A segment starts with a lowercase letter or digit and then holds only those or hyphens, so
    /// "gpt-4o" passes while "-x", "Gpt" or "a_b" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]*$")]
    private static partial Regex IdPattern();

    /// <summary>True when <paramref name="id"/> is a lowercase URL-safe segment.</summary>
    public static bool IsValidId(string? id) => !string.IsNullOrEmpty(id) && IdPattern().IsMatch(id);

    public static bool TryParse(string? handle, out GageModelHandle result)
    {
        result = default;
        if (string.IsNullOrEmpty(handle))
            return false;
        // The split is at the first slash, so "a/b/c" yields the model id "b/c", which the segment
        // check then rejects.
        int slash = handle.IndexOf('/');
        if (slash < 0)
            return false;
        string providerId = handle[..slash];
        string modelId = handle[(slash + 1)..];
        if (!IsValidId(providerId) || !IsValidId(modelId))
            return false;
        result = new GageModelHandle(providerId, modelId);
        return true;
    }

    public static GageModelHandle Parse(string handle)
    {
        if (!TryParse(handle, out GageModelHandle parsed))
            throw new FormatException(
                $"'{handle}' is not a valid Gage model handle (expected 'providerId/logicalModelId' with lowercase URL-safe segments).");
        return parsed;
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;

using Selravo.Core.Auth;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration;

/// <summary>
/// A value as the configuration file spells it, read straight from the file rather than through the
/// bound configuration.
/// </summary>
public static class ConfigurationFileText
{
    /// <summary>
    /// The text at <paramref name="path"/> (<c>:</c>-separated, keys matched ignoring case) in
    /// <paramref name="file"/>: a string as written, any other value as JSON; null when the file or the
    /// key is missing or the file cannot be read.
    /// </summary>
    public static string? ValueAt(string file, string path)
    {
        JsonNode? node;
        try
        {
            if (!File.Exists(file))
                return null;
            node = JsonNode.Parse(File.ReadAllText(file), nodeOptions: null, ConfigurationJson.ReadOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        foreach (var key in path.Split(':'))
        {
            node = node is JsonObject obj ? JsonCase.Get(obj, key) : null;
            if (node is null)
                return null;
        }

        return node is JsonValue value && value.GetValueKind() is JsonValueKind.String
            ? value.GetValue<string>()
            : node?.ToJsonString();
    }

    /// <summary>
    /// The text to store for a connection's mode: the mode's name, or, for a mode the file spells in a
    /// way no mode reads, that spelling unchanged, so saving other fields does not silently rewrite it.
    /// </summary>
    public static string? ModeToWrite(ConnectionAuthMode mode, string file, string path)
        => Enum.IsDefined(mode) ? mode.ToString() : ValueAt(file, path);
}

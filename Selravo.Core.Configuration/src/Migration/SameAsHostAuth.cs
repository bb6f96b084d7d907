using System.Text.Json;
using System.Text.Json.Nodes;

using Selravo.Core.Auth;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// A connection that names the host's own client is no custom client at all: it is the host's
/// identity, and reads as <see cref="ConnectionAuthMode.Host"/>.
/// </summary>
public static class SameAsHostAuth
{
    /// <summary>
    /// Turns a <c>Custom</c> auth block whose <c>ClientId</c> is <paramref name="hostClientId"/> into
    /// <c>Host</c>, keeping its other keys. Returns whether it did.
    /// </summary>
    public static bool Collapse(JsonObject auth, string? hostClientId)
    {
        ArgumentNullException.ThrowIfNull(auth);

        if (string.IsNullOrWhiteSpace(hostClientId) || JsonCase.KeyOf(auth, "Mode") is not { } modeKey)
            return false;

        if (StoredConnectionAuthMode.Parse(Text(auth[modeKey])) != ConnectionAuthMode.Custom
            || !string.Equals(Text(JsonCase.Get(auth, "ClientId")), hostClientId, StringComparison.Ordinal))
            return false;

        auth[modeKey] = nameof(ConnectionAuthMode.Host);
        return true;
    }

    /// <summary>
    /// The client id the host presents, from a settings document: <c>Pulse:Auth:ClientId</c>, or the
    /// product name when that is blank, as the host reads it.
    /// </summary>
    public static string HostClientIdIn(JsonObject root, string product)
    {
        ArgumentNullException.ThrowIfNull(root);

        var pulse = JsonCase.Get(root, "Pulse") as JsonObject;
        var auth = pulse is null ? null : JsonCase.Get(pulse, "Auth") as JsonObject;
        return Text(auth is null ? null : JsonCase.Get(auth, "ClientId")) is { Length: > 0 } clientId ? clientId : product;
    }

    /// <summary>
    /// <see cref="HostClientIdIn"/> for the settings file at <paramref name="path"/>; the product name
    /// when the file is missing or unreadable.
    /// </summary>
    public static string ReadSettingsFile(string path, string product)
    {
        try
        {
            if (File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path), nodeOptions: null, ConfigurationJson.ReadOptions) is JsonObject root)
                return HostClientIdIn(root, product);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return product;
    }

    static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() is JsonValueKind.String ? value.GetValue<string>() : null;
}

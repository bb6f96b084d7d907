using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// Completes a settings document's <c>Pulse</c> section with every key the host reads, at the values
/// it would take when absent, so the file shows what the host does. Keys already present, in any
/// spelling, are left as they are.
/// </summary>
public static class PulseObjectCompletion
{
    public static JsonObject Fill(JsonObject root, string product)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(product);

        var pulse = ObjectUnder(root, PulseConnection.Section);
        FillKey(pulse, "Host", () => PulseConnection.DefaultHost);
        FillKey(pulse, "Port", () => PulseConnection.DefaultPort);
        FillKey(pulse, "UseTls", () => true);

        var auth = ObjectUnder(pulse, "Auth");
        FillKey(auth, "Enabled", () => false);
        FillKey(auth, "ClientId", () => product);
        FillKey(auth, "ClientSecret", () => string.Empty);

        return root;
    }

    static JsonObject ObjectUnder(JsonObject parent, string key)
    {
        if (JsonCase.Get(parent, key) is JsonObject existing)
            return existing;

        var created = new JsonObject();
        parent[JsonCase.KeyOf(parent, key) ?? key] = created;
        return created;
    }

    static void FillKey<T>(JsonObject section, string key, Func<T> value)
    {
        if (!JsonCase.Contains(section, key))
            section[key] = JsonValue.Create(value());
    }
}

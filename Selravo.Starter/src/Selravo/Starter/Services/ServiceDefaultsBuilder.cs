using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selravo.Starter.Services;

/// <summary>
/// Builds the stored values of a service instance: the config class's own defaults (its
/// initializers and constructor), overlaid with the values given, and normalised by a round trip
/// through the config class.
/// </summary>
public static class ServiceDefaultsBuilder
{
    /// <summary>
    /// The defaults of <paramref name="configType"/> with <paramref name="values"/> laid over them;
    /// null when the result does not bind to the type. Throws <see cref="JsonException"/> when a value
    /// has the wrong shape for its property.
    /// </summary>
    public static JsonObject? Seed(Type configType, JsonObject? values = null)
    {
        var defaults = JsonSerializer.SerializeToNode(Activator.CreateInstance(configType), configType, LaunchHelpers.ConfigBlobOptions) as JsonObject;
        if (defaults is null)
            return null;

        if (values is not null)
            Overlay(defaults, values);

        var bound = defaults.Deserialize(configType, LaunchHelpers.ConfigBlobOptions);
        return bound is null
            ? null
            : JsonSerializer.SerializeToNode(bound, configType, LaunchHelpers.ConfigBlobOptions) as JsonObject;
    }

    /// <summary>Nested objects merge key by key (keys matched ignoring case); anything else replaces.</summary>
    private static void Overlay(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source.ToList())
        {
            var targetKey = target.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key;
            if (value is JsonObject sourceChild && target[targetKey] is JsonObject targetChild)
                Overlay(targetChild, sourceChild);
            else
                target[targetKey] = value?.DeepClone();
        }
    }
}

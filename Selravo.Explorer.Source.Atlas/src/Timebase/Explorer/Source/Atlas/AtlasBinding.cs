/*
 * Converts between an item reference's JSON binding and an AtlasBinding naming branch, domain,
 * instance element id and property URI. Both directions share one web-default, case-insensitive
 * options object, so From reads back what ToElement writes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Atlas;

public sealed record AtlasBinding(
    [property: JsonPropertyName("branch")] string Branch,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("instanceElementId")] string InstanceElementId,
    [property: JsonPropertyName("propertyUri")] string PropertyUri);

internal static class AtlasBindings
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Throws InvalidOperationException, naming the reference id, when the binding deserializes to
    /// null, for example a JSON null literal.
    /// </summary>
    public static AtlasBinding From(Explorer.Shared.ItemReference reference) =>
        JsonSerializer.Deserialize<AtlasBinding>(reference.Binding, Options)
        ?? throw new InvalidOperationException($"ItemReference '{reference.Id}' binding could not be read as an {nameof(AtlasBinding)}.");

    public static JsonElement ToElement(AtlasBinding binding) =>
        JsonSerializer.SerializeToElement(binding, Options);
}

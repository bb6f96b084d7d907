using System.Text.Json;

using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Single place that parses and serializes the Historian source's <c>ItemReference.Binding</c> format, mapping
/// to and from the structured <see cref="HistorianBinding"/> form.
/// </summary>
internal static class HistorianBindings
{
    /// <summary>
    /// Web defaults with case-insensitive names, so "Dataset" or "dataset" both bind when parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Parses <paramref name="reference" />'s binding as a composite element
    /// and returns its structured <see cref="HistorianBinding"/>.
    /// </summary>
    public static HistorianBinding From(ItemReference reference)
        => JsonSerializer.Deserialize<HistorianBinding>(reference.Binding, Options)
           ?? throw new InvalidOperationException(
               $"ItemReference '{reference.Id}' binding could not be read as a HistorianBinding.");

    /// <summary>
    /// Serializes <paramref name="binding"/> back into the JSON element this
    /// Historian source accepts as an <c>ItemReference</c> binding.
    /// </summary>
    public static JsonElement ToElement(HistorianBinding binding)
        => JsonSerializer.SerializeToElement(binding, Options);
}

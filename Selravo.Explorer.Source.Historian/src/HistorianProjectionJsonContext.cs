using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Metadata for the schema-shaped projection: property names as declared, nulls left out.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(HistorianSourceDetails))]
internal sealed partial class HistorianProjectionJsonContext : JsonSerializerContext;

using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Metadata for the schema-shaped projection: property names as declared, nulls left out.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AtlasSourceDetails))]
internal sealed partial class AtlasProjectionJsonContext : JsonSerializerContext;

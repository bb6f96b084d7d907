using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Metadata for the stored details (web defaults: camelCase, case-insensitive).
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(AtlasSourceDetails))]
internal sealed partial class AtlasSourceJsonContext : JsonSerializerContext;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Metadata for the stored details (web defaults: camelCase, case-insensitive).
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(HistorianSourceDetails))]
internal sealed partial class HistorianSourceJsonContext : JsonSerializerContext;

using System.Text.Json.Serialization;
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Flat (non-tree) representation of a single PropertyConfigArgument row. Sent inside
/// <see cref="PropertyConfigEntry.DefaultArgs"/> batches for the bulk add/update APIs.
/// </summary>
public record PropertyConfigArgumentEntry(
    string Type,
    string Parameter,
    [property: JsonConverter(typeof(ObjectPrimitiveJsonConverter))]
    object? Value     = null,    
    string? PropertyUri = null,
    string? InstanceUri = null,
    int Order           = 0);

using System.Text.Json.Serialization;
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Request to add a new property to the Atlas schema.
/// SchemaAddProperty event + config from DefaultArgs/DefaultConfig.
/// </summary>
public record AddPropertyRequest(
    string Name,
    string Label,
    string Comment,
    IReadOnlyList<string> AttachToTypes,
    string Range,
    bool IsObjectProperty = false,
    PropertyConfigEntry? DefaultConfig = null,
    IReadOnlyDictionary<string, string>? FieldTypeOverrides = null,
    string? SubPropertyOf = null,
    IReadOnlyList<string>? RangeUnion = null,
    string? EnumType = null,
    IReadOnlyDictionary<string, string>? FieldEnumOverrides = null);

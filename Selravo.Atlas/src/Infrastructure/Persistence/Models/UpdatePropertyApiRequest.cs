namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Request to update an existing custom property.
/// SchemaUpdateProperty event + optional DefaultArgs/DefaultConfig.
/// </summary>
public record UpdatePropertyApiRequest(
    string? Label,
    string? Comment,
    IReadOnlyList<string>? AttachToTypes,
    string? Range,
    bool? IsObjectProperty,
    IReadOnlyDictionary<string, string>? FieldTypeOverrides = null,
    string? SubPropertyOf = null,
    IReadOnlyList<string>? RangeUnion = null,
    string? EnumType = null,
    IReadOnlyDictionary<string, string>? FieldEnumOverrides = null,
    PropertyConfigEntry? DefaultConfig = null,
    bool ClearDefaultConfig = false);

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Polymorphic compound range.
/// </summary>
/// <param name="BaseCompoundUri">The URI of the compound core to instantiate.</param>
/// <param name="FieldTypeOverrides">Map of atomic field name to ValueType URI overriding the default.</param>
/// <param name="FieldEnumOverrides">Map of atomic field name to Enum URI constraining the field.</param>
public sealed record CompoundRangeSpec(
    string BaseCompoundUri,
    IReadOnlyDictionary<string, string> FieldTypeOverrides,
    IReadOnlyDictionary<string, string>? FieldEnumOverrides = null);

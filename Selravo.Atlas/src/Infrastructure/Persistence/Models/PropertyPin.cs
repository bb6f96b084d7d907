namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Overrides for a property core.
/// FieldTypeOverrides sets the ValueType URI on specific atomic fields.
/// FieldEnumOverrides sets EnumUri on specific atomic fields.
/// </summary>
/// <param name="PropertyUri">The URI of the property core to apply the overrides to.</param>
/// <param name="DeclaredOnUri">The URI of the declared-on compound core.</param>
/// <param name="FieldTypeOverrides">Map of atomic field name to ValueType URI.</param>
/// <param name="FieldEnumOverrides">Map of atomic field name to Enum URI.</param>
public sealed record PropertyPin(
    string PropertyUri,
    string DeclaredOnUri,
    IReadOnlyDictionary<string, string> FieldTypeOverrides,
    IReadOnlyDictionary<string, string>? FieldEnumOverrides = null);

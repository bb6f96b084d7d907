/*
 * Describes one tag-catalog row: the tag's name, its last sample as a value with raw and decoded
 * quality, unit texts keyed by short, extra fields, format, data type, kind and state.
 */
using Selravo.Core.Application;
using Selravo.Historian.Shared;
using Selravo.Storage.Domain;
namespace Selravo.Historian.App;
public sealed record TagCatalogRow(
    string Name,
    string Description,
    double? LastValue,
    string LastValueString,
    byte? LastQuality,
    TagQuality? Quality,
    DateTime? LastTimestamp,
    IReadOnlyDictionary<short,string> UOM,
    IReadOnlyDictionary<string,string> Fields,
    string Format,
    string DataType,
    TagCatalogTagType Type,
    TagState State);

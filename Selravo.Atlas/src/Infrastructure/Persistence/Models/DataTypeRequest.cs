/*
 * Immutable positional records carry the inputs for creating and updating data types and enum
 * types; each update record repeats its add counterpart's fields minus Name.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

public record AddDataTypeRequest(
    string Name,
    string Label,
    string Comment,
    IReadOnlyList<string> Fields,
    string? TimeAxisField = null);

public record UpdateDataTypeApiRequest(
    string Label,
    string Comment,
    IReadOnlyList<string> Fields,
    string? TimeAxisField = null);

public record AddEnumTypeRequest(
    string Name,
    string Label,
    string Comment,
    string KeyType,
    IReadOnlyList<EnumMemberRequest> Members);

/// <summary>
/// Label defaults to null, so a member can be given with only Key and Name.
/// </summary>
public record EnumMemberRequest(
    string Key,
    string Name,
    string? Label = null);

public record UpdateEnumTypeApiRequest(
    string Label,
    string Comment,
    string KeyType,
    IReadOnlyList<EnumMemberRequest> Members);

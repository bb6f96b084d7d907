/*
 * Records describing ontology properties to create or update, with settings such as attached
 * types, range, enums and default configuration. AttachToTypes and RangeUnion are read and written
 * through StringOrStringArrayJsonConverter during System.Text.Json serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Only Name is required; every other member defaults to null when omitted.
/// </summary>
public record PropertyEntry(
    string Name,
    string? Label = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? AttachToTypes = null,
    string? Range = null,
    string? Comment = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? RangeUnion = null,
    Dictionary<string, string>? FieldTypeOverrides = null,
    string? SubPropertyOf = null,
    string? EnumType = null,
    Dictionary<string, string>? FieldEnumOverrides = null,
    PropertyConfigEntry? DefaultConfig = null);

/// <summary>
/// This has the same members as PropertyEntry, plus ClearDefaultConfig, which defaults to false and
/// lets a request ask to clear the default configuration apart from whether DefaultConfig is null.
/// </summary>
public record PropertyUpdateEntry(
    string Name,
    string? Label = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? AttachToTypes = null,
    string? Range = null,
    string? Comment = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? RangeUnion = null,
    Dictionary<string, string>? FieldTypeOverrides = null,
    string? SubPropertyOf = null,
    string? EnumType = null,
    Dictionary<string, string>? FieldEnumOverrides = null,
    PropertyConfigEntry? DefaultConfig = null,
    bool ClearDefaultConfig = false);

/*
 * Two record shapes for a data type and its update: name, fields, an optional label, comment and
 * time-axis field, with Fields read through StringOrStringArrayJsonConverter.
 */
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Agent;

public record DataTypeEntry(
	string Name,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string> Fields,
	string? Label = null,
	string? Comment = null,
	string? TimeAxisField = null);

public record DataTypeUpdateEntry(
	string Name,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string> Fields,
	string? Label = null,
	string? Comment = null,
	string? TimeAxisField = null);

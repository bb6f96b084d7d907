using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Converter that accepts both a single string and an array of strings.
/// A single string is split on commas. This converter transparently handles both formats.
/// </summary>
public sealed class StringOrStringArrayJsonConverter : JsonConverter<IReadOnlyList<string>?>
{
	public override IReadOnlyList<string>? Read(ref Utf8JsonReader reader, Type typeToConvert,
		JsonSerializerOptions options)
	{
		switch (reader.TokenType)
		{
			case JsonTokenType.String:
				string? value = reader.GetString();
				// A blank or whitespace-only string counts as absent, the same as JSON null.
				if (string.IsNullOrWhiteSpace(value))
					return null;
				// Splitting drops blank pieces and trims each name, so "A, ,B " yields ["A","B"];
				// a string of only commas ends up as null rather than an empty list.
				string[] parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				return parts.Length > 0 ? parts : null;

			case JsonTokenType.StartArray:
				var list = new List<string>();
				// The loop leaves the reader on the EndArray token, which a converter must do when
				// it returns.
				while (reader.Read())
				{
					if (reader.TokenType == JsonTokenType.EndArray)
						break;
					// Nested arrays, objects, numbers and null elements are rejected instead of
					// skipped, so a malformed list fails the whole record.
					if (reader.TokenType != JsonTokenType.String)
						throw new JsonException(
							$"Expected an array of strings, but found a {reader.TokenType} element.");
					string? item = reader.GetString();
					if (item != null)
						list.Add(item);
				}
				// Unlike the string form, an empty array stays an empty list, not null.
				return list;

			case JsonTokenType.Null:
				return null;

			default:
				throw new JsonException(
					$"Expected a string or an array of strings, but found {reader.TokenType}.");
		}
	}

	public override void Write(Utf8JsonWriter writer, IReadOnlyList<string>? value,
		JsonSerializerOptions options)
	{
		// Null is written as JSON null, so a round trip keeps null distinct from an empty list.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartArray();
		foreach (var item in value)
			writer.WriteStringValue(item);
		writer.WriteEndArray();
	}
}

/// <summary>Agent-visible view of a relationship definition.</summary>
/// <param name="SourceNodeName">Source class names. Accepts a JSON array or a single string.</param>
/// <param name="TargetNodeName">Target class names. Accepts a JSON array or a single string.</param>
/// <param name="Properties">Property names. Accepts a JSON array or a single comma-separated string.</param>
public record RelationshipEntry(
	string Name,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? SourceNodeName,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? TargetNodeName,
	string? BaseType = null,
	string? Label = null,
	string? Comment = null,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? Properties = null,
	string? InverseName = null,
	bool IsAbstract = false,
	JsonObject? PropertyPins = null
);

/// <summary>Agent-visible partial update for a relationship definition.</summary>
public record RelationshipUpdateEntry(
	string Name,
	string? Label = null,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? SourceNodeName = null,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? TargetNodeName = null,
	string? Comment = null,
	[property: JsonConverter(typeof(StringOrStringArrayJsonConverter))] IReadOnlyList<string>? Properties = null,
	string? InverseName = null,
	bool? IsAbstract = null,
	JsonObject? PropertyPins = null
);

/// <summary>
/// Splits a relationship endpoint name list into a single local name and a
/// polymorphic multi-name list, so that one-name sets stay in the single-name
/// fields and genuine multi-sets go to the list fields.
/// </summary>
internal static class RelationshipEndpointSplitter
{
	/// <summary>
	/// Null means "not given" and keeps both fields null, while an empty list is returned as an
	/// empty Multi so that callers can still tell it from null.
	/// </summary>
	public static (string? Single, IReadOnlyList<string>? Multi) Split(IReadOnlyList<string>? names) =>
		names switch
		{
			null => (null, null),
			{ Count: 0 } => (null, Array.Empty<string>()),
			{ Count: 1 } => (names[0], null),
			_ => (null, names)
		};
}

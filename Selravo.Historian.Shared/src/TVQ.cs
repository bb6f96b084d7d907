/*
 * Holds one timestamp-value-quality point, serialized by position for MessagePack and by short
 * keys for JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using MessagePack;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

[MessagePackObject]
[SwaggerSchema(Title = "Data Point")]
public readonly struct TVQ
{
	readonly DateTime _timestamp;
	readonly object? _value;

	[Key (0)]
	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Timestamp")]
	public DateTime Timestamp {
		get => _timestamp;
		// Stored as UTC: a Utc time is kept, while a Local or Unspecified time is shifted by the
		// machine's offset, so 10:00 at UTC+2 becomes 08:00.
		init => _timestamp = value.ToUniversalTime();
	}

	[Key (1)]
	[JsonPropertyName ("v")]
	[SwaggerSchema(Title = "Value")]
	public object? Value {
		get => _value;
		init => _value = value is null ? null : Convert (value);
	}

	[Key (2)]
	[JsonPropertyName ("q")]
	[SwaggerSchema(Title = "Quality")]
	public byte Quality { get; init; }

	/// <summary>
	/// Unwraps a JsonElement into a plain value: numbers always become double (7 becomes 7.0),
	/// strings and booleans map directly, and objects, arrays and null become null; any other value
	/// is kept as given.
	/// </summary>
	static object? Convert (object value)
	{
		if (value is JsonElement je)
			return je.ValueKind switch {
				JsonValueKind.String => je.GetString ()!,
				JsonValueKind.Number => je.GetDouble (),
				JsonValueKind.True or JsonValueKind.False => je.GetBoolean (),
				JsonValueKind.Null => null,
				_ => null
			};

		return value;
	}

	public override string ToString () => $"t:{_timestamp:yyyy-MM-ddTHH:mm:ss.ffffff}Z v:{(_value is null ? "null" : _value)} q:{Quality}";
}

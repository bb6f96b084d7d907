/*
 * Query replies: TVQResponse returns one tag's points for a start/end range, and TVQsResponse
 * returns several tags for a range, each as a TagDataEnvelope pairing tag details with its points.
 */
using System.Text.Json.Serialization;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

[SwaggerSchema (Title = "Data Response")]
public readonly struct TVQResponse 
{
	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Tag Information")]
	public Tag TagInfo { get; init; }

	[JsonPropertyName ("s")]
	[SwaggerSchema(Title = "Query start")]
	public DateTime Start { get; init; }

	[JsonPropertyName ("e")]
	[SwaggerSchema(Title = "Query end")]
	public DateTime End { get; init; }

	[JsonPropertyName ("d")]
	[SwaggerSchema(Title = "Data")]
	public List<TVQ> Data { get; init; }
}

public readonly struct TVQsResponse
{
	[JsonPropertyName ("s")]
	[SwaggerSchema(Title = "Query start")]
	public DateTime Start { get; init; }

	[JsonPropertyName ("e")]
	[SwaggerSchema(Title = "Query end")]
	public DateTime End { get; init; }

	[JsonPropertyName ("tl")]
	[SwaggerSchema(Title = "Returned Tags")]
	public List<TagDataEnvelope> Tags { get; init; }
}

/// <summary>
/// Uses the same "t" and "d" keys as TVQResponse, so each entry reads like a single-tag reply
/// without the range.
/// </summary>
public readonly struct TagDataEnvelope
{
	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Tag Information")]
	public Tag TagInfo { get; init; }

	[JsonPropertyName ("d")]
	[SwaggerSchema(Title = "Data")]
	public List<TVQ> Data { get; init; }
}

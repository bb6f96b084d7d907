/*
 * Reports the outcome of a write: how many points were accepted and how many were dropped for each
 * of three reasons. MultiTagWriteResult adds a map from tagname to its own WriteResult beside the
 * overall counts.
 */
using System.Text.Json.Serialization;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

[SwaggerSchema(Title = "Write Result")]
public readonly struct WriteResult
{
	[JsonPropertyName ("a")]
	[SwaggerSchema(Title = "Accepted")]
	public int Accepted { get; init; }

	[JsonPropertyName ("r")]
	[SwaggerSchema(Title = "Dropped")]
	public WriteDrops Dropped { get; init; }
}

/// <summary>Counts of dropped points, split by reason.</summary>
[SwaggerSchema(Title = "Dropped Points")]
public readonly struct WriteDrops
{
	[JsonPropertyName ("cs")]
	[SwaggerSchema(Title = "Clock Skew")]
	public int ClockSkew { get; init; }

	[JsonPropertyName ("pp")]
	[SwaggerSchema(Title = "Past Purge Point")]
	public int PastPurgePoint { get; init; }

	[JsonPropertyName ("lda")]
	[SwaggerSchema(Title = "Past Late Data Age")]
	public int PastLateDataAge { get; init; }
}

/// <summary>Multi-tag write result: overall totals plus a breakdown by tagname.</summary>
[SwaggerSchema(Title = "Multi-Tag Write Result")]
public readonly struct MultiTagWriteResult
{
	/// <summary>
	/// Uses the same "a" and "r" keys as WriteResult, so the totals have the same shape as each
	/// entry in Tags.
	/// </summary>
	[JsonPropertyName ("a")]
	[SwaggerSchema(Title = "Accepted")]
	public int Accepted { get; init; }

	[JsonPropertyName ("r")]
	[SwaggerSchema(Title = "Dropped")]
	public WriteDrops Dropped { get; init; }

	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Per Tag")]
	public Dictionary<string, WriteResult> Tags { get; init; }
}

/*
 * Describes a dataset's retention and late-data settings in two shapes: Dataset, the full view
 * that also carries size, tag count and data age, and DatasetPatch, where any field can be absent
 * from the JSON. Both use the same short JSON names, so a patch body uses the keys of the full
 * object.
 */
using System.Text.Json.Serialization;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

[SwaggerSchema (Title = "Dataset settings (partial)")]
public readonly struct DatasetPatch 
{
	[JsonPropertyName ("n")]
	[SwaggerSchema(Title = "Name")]
	public string Name { get; init; }

	/// <summary>
	/// Because the setting is nullable, an absent "pa" deserializes as null rather than 0, so it
	/// can be told apart from an explicit zero; the same holds for the other three settings.
	/// </summary>
	[JsonPropertyName ("pa")]
	[SwaggerSchema(Title = "Purge Age (days)")]
	public ushort? PurgeAge { get; init; }

	[JsonPropertyName ("ps")]
	[SwaggerSchema(Title = "Purge Size (GB)")]
	public ushort? PurgeSize { get; init; }

	[JsonPropertyName ("ldt")]
	[SwaggerSchema(Title = "Late Data Tolerance (ms)")]
	public uint? LateDataTolerance { get; init; }

	[JsonPropertyName ("lda")]
	[SwaggerSchema(Title = "Late Data Age (days)")]
	public ushort? LateDataAge { get; init; }
}

public readonly struct Dataset 
{
	/// <summary>
	/// Name, PurgeAge and PurgeSize are required, so any object initializer must set them; the two
	/// late-data settings are not required and stay 0 when left unset.
	/// </summary>
	[JsonPropertyName ("n")]
	[SwaggerSchema(Title = "Name")]
	public required string Name { get; init; }

	[JsonPropertyName ("pa")]
	[SwaggerSchema(Title = "Purge Age (days)")]
	public required ushort PurgeAge { get; init; }

	[JsonPropertyName ("ps")]
	[SwaggerSchema(Title = "Purge Size (GB)")]
	public required ushort PurgeSize { get; init; }

	[JsonPropertyName ("ldt")]
	[SwaggerSchema(Title = "Late Data Tolerance (ms)", 
	 	Description = "Defines a clock-skew tolerance window (in milliseconds). Data arriving out-of-order " +
	 		"but within this tolerance is considered duplicate/clock-skew and discarded. " +
	 		"Data beyond this tolerance is genuine late data and accepted for backfill.")]
	public uint LateDataTolerance { get; init; }

	[JsonPropertyName ("lda")]
	[SwaggerSchema(Title = "Late Data Age (days)", 
		Description = "Maximum age (in days) of late data that will be accepted. Data older than this is rejected. 0 = reject all late data. Default is 30 days.")]
	public ushort LateDataAge { get; init; }

	/// <summary>
	/// Size, Count and Age are nullable, so they may be missing from a reply.
	/// </summary>
	[JsonPropertyName ("s")]
	[SwaggerSchema(Title = "Size (GB)")]
	public double? Size { get; init; }

	[JsonPropertyName ("c")]
	[SwaggerSchema(Title = "Tag Count")]
	public int? Count { get; init; }

	/// <summary>Age of the oldest data in the Dataset</summary>
	[JsonPropertyName ("a")]
	[SwaggerSchema(Title = "Data Age (days)")]
	public double? Age { get; init; }
}

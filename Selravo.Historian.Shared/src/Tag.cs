/*
 * Describes a tag's definition and latest value, plus the change notice and creation event built
 * around it. Tag holds the name, display and metadata fields and an optional TagLastValue;
 * TagChangedResponse wraps a Tag with the dataset, change type, time and user.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

/// <summary>
/// Underlying values follow declaration order: Created is 0, Updated is 1, Deleted is 2.
/// </summary>
public enum NotificationType
{
	Created,
	Updated,
	Deleted
}

public readonly struct Tag
{
	/// <summary>
	/// Only Name is required; every other member of Tag may be null.
	/// </summary>
	[JsonPropertyName ("n")]
	[SwaggerSchema(Title = "Name")]
	public required string Name { get; init; }

	[JsonPropertyName ("d")]
	[SwaggerSchema(Title = "Description")]
	public string? Description { get; init; }

	[JsonPropertyName ("f")]
	[SwaggerSchema(Title = "Display Format")]
	public string? Format { get; init; }

	[JsonPropertyName ("u")]
	[SwaggerSchema(Title = "Unit of Measure")]
	public Dictionary<short, string?>? UOM { get; init; }

	[JsonPropertyName ("fl")]
	[SwaggerSchema(Title = "Fields (Metadata)")]
	public Dictionary<string, string>? Fields { get; init; }

	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Data Type")]
	public string? DataType { get; init; }

	[JsonPropertyName ("l")]
	[SwaggerSchema(Title = "Last Known Value")]
	public TagLastValue? Last { get; init; }
}

/// <summary>
/// A mutable struct, so changing a property on a copy leaves the original untouched.
/// </summary>
public struct TagChangedResponse {
	public string Dataset { get; set; }
	public string Tagname { get; set; }
	public Tag? TagInfo { get; set; }
	public NotificationType Type { get; set; }
	public DateTime Timestamp { get; set; }
	public string? UserId { get; set; }
}

/// <summary>
/// As a record struct it compares by value across all four members.
/// </summary>
public readonly record struct TagLastValue
{
	[JsonPropertyName ("t")]
	[SwaggerSchema(Title = "Timestamp")]
	public DateTime Timestamp { get; init; }

	[JsonPropertyName ("v")]
	[SwaggerSchema(Title = "Value")]
	public double? Value { get; init; }

	[JsonPropertyName ("q")]
	[SwaggerSchema(Title = "Quality")]
	public byte Quality { get; init; }

	[JsonPropertyName ("vs")]
	[SwaggerSchema(Title = "Value (Display)")]
	public string? ValueString { get; init; }
}

public class TagsCreatedEventArgs (List<Tag> tags) : EventArgs
{
	/// <summary>
	/// Holds the list passed in, not a copy.
	/// </summary>
	public List<Tag> tags { get; } = tags;
}

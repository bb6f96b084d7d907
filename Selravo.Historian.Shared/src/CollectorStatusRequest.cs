/*
 * Carries one collector status report as an immutable value: when it was taken, a quality byte,
 * and which collector and plugin it comes from. Short JSON names such as "ci" keep the payload
 * small, while the Swagger titles give the readable names.
 */
using System.Text.Json.Serialization;

using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Historian.Shared;

[SwaggerSchema(Title = "Collector Status")]
public readonly struct CollectorStatusRequest
{
	[JsonPropertyName("t")]
	[SwaggerSchema(Title = "Timestamp")]
	public DateTime Timestamp { get; init; }

	[JsonPropertyName("q")]
	[SwaggerSchema(Title = "Quality")]
	public byte Quality { get; init; }

	[JsonPropertyName("ci")]
	[SwaggerSchema(Title = "Collector Id")]
	public string CollectorId { get; init; }

	[JsonPropertyName("cn")]
	[SwaggerSchema(Title = "Collector Name")]
	public string CollectorName { get; init; }

	[JsonPropertyName("pi")]
	[SwaggerSchema(Title = "Plugin Id")]
	public string PluginId { get; init; }

	[JsonPropertyName("pt")]
	[SwaggerSchema(Title = "Plugin Type")]
	public string PluginType { get; init; }
}

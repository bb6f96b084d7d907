/*
 * Holds an old and a new password in an immutable struct, serialized under the single-letter JSON
 * keys "o" and "n".
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Pulse.Shared.Users;

[SwaggerSchema(Title = "User Password")]
public readonly struct UserPasswordDto
{
	[JsonPropertyName("o")]
	[SwaggerSchema(Title = "Old")]
	public string Old { get; init; }

	[JsonPropertyName("n")]
	[SwaggerSchema(Title = "New")]
	public string New { get; init; }

}

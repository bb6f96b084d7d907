/*
 * Carries one user's fields as an immutable struct whose JSON keys are short codes, while Swagger
 * titles give those fields readable names in generated API docs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Pulse.Shared.Users;

[SwaggerSchema(Title = "User")]
public readonly struct UserDto
{
	[JsonPropertyName("id")]
	[SwaggerSchema(Title = "Id")]
	public string Id { get; init; }

	[JsonPropertyName("un")]
	[SwaggerSchema(Title = "Username")]
	public string Username { get; init; }

	[JsonPropertyName("fn")]
	[SwaggerSchema(Title = "Firstname")]
	public string Firstname { get; init; }

	[JsonPropertyName("ln")]
	[SwaggerSchema(Title = "Lastname")]
	public string Lastname { get; init; }

	/// <summary>
	/// Format password tags this field as a password in the Swagger schema only; it does not change
	/// how the value is serialized.
	/// </summary>
	[JsonPropertyName("pw")]
	[SwaggerSchema(Title = "Password", Format = "password")]
	public string Password { get; init; }

	/// <summary>
	/// Nullable, so a missing "ad" key stays null instead of reading as false; Status and CreatedAt
	/// follow the same pattern.
	/// </summary>
	[JsonPropertyName("ad")]
	[SwaggerSchema(Title = "Is Administrator")]
	[Display(Name = "Is Administrator")]
	public bool? IsAdministrator { get; init; }

	[JsonPropertyName("st")]
	[SwaggerSchema(Title = "Status")]
	public int? Status { get; init; }

	[JsonPropertyName("cd")]
	[SwaggerSchema(Title = "Created At")]
	[Display(Name = "Created At")]
	public DateTime? CreatedAt { get; init; }

	[JsonPropertyName("els")]
	[SwaggerSchema(Title = "External Logins")]
	[Display(Name = "External Logins")]
	public ExternalLoginDto[] ExternalLogins { get; init; }

	public record struct ExternalLoginDto(string Provider, string Key);
}

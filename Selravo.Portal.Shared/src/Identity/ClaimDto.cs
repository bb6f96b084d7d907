using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Single claim entry.
/// </summary>
[SwaggerSchema(Title = "Claim")]
public readonly struct ClaimDto
{
    /// <summary>
    /// Claim type.
    /// </summary>
    [JsonPropertyName("t")]
    [SwaggerSchema(Title = "Type")]
    public string Type { get; init; }

    /// <summary>
    /// Claim value.
    /// </summary>
    [JsonPropertyName("v")]
    [SwaggerSchema(Title = "Value")]
    public string Value { get; init; }
}

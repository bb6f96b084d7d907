using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Licenses
{
  public readonly record struct LicenseJwtDto(
      [property: JsonPropertyName("license")] LicenseDto License,
      [property: JsonPropertyName("jwt")] string Jwt
  );
}

/*
 * Authentication settings. Type picks the scheme and decides which of the other fields matter.
 * IsOAuth2 is true for the three OAuth2 types, and LacksTokenUrl flags an OAuth2 setup with no
 * usable token endpoint.
 */
using System.ComponentModel.DataAnnotations;

namespace Selravo.Connect.IETF.Http.Config;

internal sealed class AuthConfig
{
    // Marked Password so the portal masks literal values.
    [DataType(DataType.Password)]
    public string? Token { get; set; }

    public string? Username { get; set; }

    [DataType(DataType.Password)]
    public string? Password { get; set; }

    public string? Header { get; set; }

    public string? QueryParam { get; set; }

    /// <summary>API key value (ApiKeyHeader or ApiKeyQuery).</summary>
    [DataType(DataType.Password)]
    public string? Value { get; set; }

    // OAuth2
    public string? TokenUrl { get; set; }

    public string? ClientId { get; set; }

    [DataType(DataType.Password)]
    public string? ClientSecret { get; set; }

    public string? Scope { get; set; }

    [DataType(DataType.Password)]
    public string? RefreshToken { get; set; }

    // None | Bearer | Basic | ApiKeyHeader | ApiKeyQuery | OAuth2ClientCredentials | OAuth2RefreshToken | OAuth2Password
    public string Type { get; set; } = "None";

    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(55);

    /// <summary>
    /// The match is exact and case-sensitive, so "oauth2password" does not count as OAuth2.
    /// </summary>
    internal bool IsOAuth2 => Type is "OAuth2ClientCredentials" or "OAuth2RefreshToken" or "OAuth2Password";

    /// <summary>
    /// Whitespace-only URLs count as missing.
    /// </summary>
    internal bool LacksTokenUrl => IsOAuth2 && string.IsNullOrWhiteSpace(TokenUrl);
}

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.CESMII.I3X;

/// <summary>
/// How the connector authenticates to the i3X server; only the fields of the chosen
/// <see cref="Scheme"/> are shown and used.
/// </summary>
public sealed class I3xAuthOptions
{
    [Display(Name = "Scheme", Order = 1,
        Description = "How credentials are sent with every request.")]
    [DefaultValue(I3xAuthScheme.None)]
    public I3xAuthScheme Scheme { get; set; } = I3xAuthScheme.None;

    /// <summary>Static bearer token (Bearer).</summary>
    [Display(Name = "Token", Order = 2, Description = "Bearer token sent as 'Authorization: Bearer <token>'. Leave blank to keep the stored secret.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "Bearer")]
    [DataType(DataType.Password)]
    public string? Token { get; set; }

    /// <summary>OAuth2 token endpoint (OAuth2).</summary>
    [Display(Name = "Token URL", Order = 3, Description = "OAuth2 token endpoint for the client-credentials grant.", Prompt = "e.g. https://idp.example/oauth2/token")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "OAuth2")]
    public string? TokenUrl { get; set; }

    [Display(Name = "Client ID", Order = 4, Description = "OAuth2 client_id.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "OAuth2")]
    public string? ClientId { get; set; }

    [Display(Name = "Client Secret", Order = 5, Description = "OAuth2 client_secret. Leave blank to keep the stored secret.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "OAuth2")]
    [DataType(DataType.Password)]
    public string? ClientSecret { get; set; }

    [Display(Name = "Scope", Order = 6, Description = "Optional OAuth2 scope.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "OAuth2")]
    public string? Scope { get; set; }

    /// <summary>Username (Basic).</summary>
    [Display(Name = "Username", Order = 7, Description = "HTTP Basic username.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "Basic")]
    public string? Username { get; set; }

    [Display(Name = "Password", Order = 8, Description = "HTTP Basic password. Leave blank to keep the stored secret.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "Basic")]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    /// <summary>Header name the API key travels in (ApiKey).</summary>
    [Display(Name = "Header name", Order = 9, Description = "Request header that carries the API key.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "ApiKey")]
    [DefaultValue("X-API-Key")]
    public string ApiKeyHeader { get; set; } = "X-API-Key";

    [Display(Name = "API key", Order = 10, Description = "The API key. Leave blank to keep the stored secret.")]
    [DisplayWhen(nameof(Scheme), Condition.EqualTo, "ApiKey")]
    [DataType(DataType.Password)]
    public string? ApiKey { get; set; }
}

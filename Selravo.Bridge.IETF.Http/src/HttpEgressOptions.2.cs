/*
 * Instance-level settings for the HTTP egress worker, bound from the plugin's configuration
 * section by HttpEgressPluginModule and turned into a connection through
 * HttpEgressConnection.FromOptions. Display GroupName and Order sort the properties into
 * connection, authentication, TLS, proxy and timing groups. Nearly every member is a plain get/set
 * value. The exceptions are two computed flags: HasAuth, derived from AuthType and the one
 * credential field that type selects, and HasSslPassword, derived from SslPassword. The
 * CredentialField attributes on the secret fields point back at those flags through IsSet, so a
 * flag and the fields it describes have to stay in step.
 */
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Bridge-level settings for the HTTP egress worker.
/// </summary>
public sealed class HttpEgressOptions
{
    // --- Connection --- rendered inline on the Instance panel (PanelLayout.Card) ---

    /// <summary>
    /// Base URL the subscription Paths are appended to. No Path token: one base serves any
    /// number of subscriptions, so the per-subscription Path is what tells them apart.
    /// </summary>
    [Display(Name = "Base URL", Order = 1, Prompt = "https://api.example.com",
        Description = "Scheme, host and optional base path for all subscriptions. Each subscription's Path is appended to this.")]
    [Required]
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Nullable with DefaultValue(null), so an unset value stays null rather than becoming an empty
    /// string. Per the description, leaving it blank lets the subscription's body format supply the
    /// Content-Type.
    /// </summary>
    [Display(Name = "Content type", Order = 6, Prompt = "application/json",
        Description = "Content-Type for the request. Leave blank for the body format's default - most endpoints do not care or mis-parse otherwise.")]
    [DefaultValue(null)]
    public string? ContentType { get; set; }

    /// <summary>IANA zone for datetime tokens. The instance-level value is the fallback a
    /// subscription's own TargetTimeZoneId overrides; blank renders datetimes as UTC.</summary>
    [Display(Name = "Target time zone", Order = 6,
        Description = "IANA zone used to render datetime tokens in paths and line-protocol timestamps. Blank renders datetimes as UTC. A subscription's own zone overrides this.",
        Prompt = "e.g. America/New_York")]
    public string? TargetTimeZoneId { get; set; }

    // --- Authentication ---

    /// <summary>Is credential material present? Mirrors HttpEgressConnection.HasAuth, but lives
    /// HERE on the instance panel as a disabled checkbox - never on the subscription, where it
    /// would reject attempts to override a credential that does not exist yet. See ProtocolPlugin
    /// Auth Framework Ground Rule 1.</summary>
    [Display(Name = "Credential present", Order = 1, GroupName = "Authentication",
        Description = "Read-only: true when the material for the selected Auth type is populated. Drives how the other authentication fields behave.")]
    [DefaultValue(false)]
    public bool HasAuth => AuthType switch
    {
        HttpEgressAuthType.Bearer               => !string.IsNullOrWhiteSpace(BearerToken),
        HttpEgressAuthType.Basic                => !string.IsNullOrWhiteSpace(BasicUsername),
        HttpEgressAuthType.ApiKey               => !string.IsNullOrWhiteSpace(ApiKeyHeader),
        HttpEgressAuthType.OAuth2ClientCredentials => !string.IsNullOrWhiteSpace(OAuthClientSecret),
        _                                       => false,
    };

    /// <summary>
    /// HasAuth switches on this value. None, and any value outside the four handled members, makes
    /// HasAuth false. Each credential field names this property in SetWhen and gives an enum member
    /// name as a plain string in SetWhenEquals, so renaming an HttpEgressAuthType member would
    /// leave those strings stale.
    /// </summary>
    [Display(Name = "Auth type", Order = 2, GroupName = "Authentication",
        Description = "Bearer, Basic, API key or OAuth2 client credentials. Changing it swaps the material the other authentication fields apply to.")]
    [DefaultValue(HttpEgressAuthType.None)]
    public HttpEgressAuthType AuthType { get; set; } = HttpEgressAuthType.None;

    /// <summary>
    /// With AuthType Bearer, this token alone decides HasAuth: "abc" gives true, while null, empty
    /// or "   " gives false because the check uses IsNullOrWhiteSpace.
    /// </summary>
    [Display(Name = "Bearer token", Order = 3, GroupName = "Authentication",
        Description = "Token sent as 'Authorization: Bearer <token>'. Applies when Auth type is Bearer.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "Bearer")]
    public string? BearerToken { get; set; }

    /// <summary>
    /// For Basic, HasAuth looks only at this username, so "ops" with an empty BasicPassword still
    /// reports a credential present.
    /// </summary>
    [Display(Name = "Basic username", Order = 4, GroupName = "Authentication",
        Description = "Username for HTTP Basic authentication. Applies when Auth type is Basic.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "Basic")]
    public string? BasicUsername { get; set; }

    /// <summary>
    /// Shares the SetWhenEquals value "Basic" with BasicUsername, but its content does not enter
    /// the HasAuth calculation.
    /// </summary>
    [Display(Name = "Basic password", Order = 5, GroupName = "Authentication",
        Description = "Password for HTTP Basic authentication. Applies when Auth type is Basic.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "Basic")]
    public string? BasicPassword { get; set; }

    /// <summary>
    /// For ApiKey, HasAuth is decided by this header name rather than by ApiKeyValue, so
    /// "X-Api-Key" with no value yields true.
    /// </summary>
    [Display(Name = "API key header", Order = 6, GroupName = "Authentication",
        Description = "Header name the API key is sent in, e.g. X-Api-Key. Applies when Auth type is API key.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "ApiKey")]
    public string? ApiKeyHeader { get; set; }

    /// <summary>
    /// The value sent under ApiKeyHeader. Like BasicPassword, it has no effect on HasAuth.
    /// </summary>
    [Display(Name = "API key value", Order = 7, GroupName = "Authentication",
        Description = "Value of the API key header. Applies when Auth type is API key.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "ApiKey")]
    public string? ApiKeyValue { get; set; }

    // --- OAuth2 client credentials (Auth type = OAuth2ClientCredentials) ---

    [Display(Name = "Token endpoint", Order = 9, GroupName = "Authentication",
        Description = "OAuth2 token endpoint URL. The access token is fetched here with the client credentials, cached until near expiry, and sent as 'Authorization: Bearer <token>'. Applies when Auth type is OAuth2 client credentials.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "OAuth2ClientCredentials")]
    public string? OAuthTokenEndpoint { get; set; }

    /// <summary>
    /// Carries the same OAuth2ClientCredentials condition as the endpoint, secret, scope and
    /// audience fields. The module's test probe requests a token from these settings only when that
    /// auth type is selected.
    /// </summary>
    [Display(Name = "Client ID", Order = 10, GroupName = "Authentication",
        Description = "OAuth2 client_id. Applies when Auth type is OAuth2 client credentials.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "OAuth2ClientCredentials")]
    public string? OAuthClientId { get; set; }

    /// <summary>
    /// The only OAuth2 field HasAuth reads. A non-whitespace secret makes the flag true even when
    /// OAuthTokenEndpoint or OAuthClientId is blank.
    /// </summary>
    [Display(Name = "Client secret", Order = 11, GroupName = "Authentication",
        Description = "OAuth2 client_secret. Applies when Auth type is OAuth2 client credentials.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "OAuth2ClientCredentials")]
    public string? OAuthClientSecret { get; set; }

    /// <summary>
    /// Optional and not part of the HasAuth check. It still carries the same
    /// OAuth2ClientCredentials condition as the other token fields.
    /// </summary>
    [Display(Name = "Scope", Order = 12, GroupName = "Authentication",
        Description = "Optional OAuth2 scope parameter. Applies when Auth type is OAuth2 client credentials.", Prompt = "e.g. read:metrics")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "OAuth2ClientCredentials")]
    public string? OAuthScope { get; set; }

    /// <summary>
    /// Like OAuthScope, it is optional and ignored by HasAuth. Either, both or neither of the two
    /// may be filled in.
    /// </summary>
    [Display(Name = "Audience", Order = 13, GroupName = "Authentication",
        Description = "Optional OAuth2 audience parameter, for providers that use one instead of (or alongside) scope. Applies when Auth type is OAuth2 client credentials.")]
    [DefaultValue(null)]
    [CredentialField(IsSet = nameof(HasAuth), SetWhen = nameof(AuthType), SetWhenEquals = "OAuth2ClientCredentials")]
    public string? OAuthAudience { get; set; }

    // --- TLS / network --- one sub-card, like the MQTT worker's TLS section ---

    [Display(Name = "Validate server certificate", Order = 1, GroupName = "TLS / Network",
        Description = "Whether an HTTPS endpoint's certificate chain and host name are validated. Disabling it accepts self-signed, internal-CA and certificate-mismatched servers - a recognized escape hatch for internal endpoints, but it defeats HTTPS, so TLS is off to HTTP outright and the Trust store selectors are hidden.")]
    [DefaultValue(true)]
    public bool ValidateServerCertificate { get; set; } = true;

    /// <summary>
    /// Holds only a file path; blank means no client certificate. The descriptions pair it with
    /// ClientCertKeyPath for a .pem whose key is kept separately, and with SslPassword for an
    /// encrypted file.
    /// </summary>
    [Display(Name = "Client certificate", Order = 2, GroupName = "TLS / Network",
        Description = "Client certificate presented for mutual TLS. Leave blank for none. The key must be a .pfx/.p12, or a .pem paired with a separate Client key file; open formats (.pem, .crt, .cer, .der, .p7b) accept either kind.",
        Prompt = "e.g. C:\\IETF\\Http\\client.pfx")]
    [CredentialField(FilePickerScope = FilePickerScopes.PfxOrPem)]
    public string? ClientCertPath { get; set; }

    /// <summary>
    /// IsSet is the string literal "HasSslPassword" rather than nameof, so renaming that property
    /// would not update this link. DefaultSecurityDomain points the secure-string picker at
    /// ProtocolPluginSecurityCatalog's domain.
    /// </summary>
    [Display(Name = "Pass phrase", Order = 3, GroupName = "TLS / Network",
        Description = "Password for an encrypted Client certificate .pfx/.p12, or for an encrypted Client key .pem. Blank if none. Leave blank when the value is in the protected store.")]
    [CredentialField(
        IsSet                 = "HasSslPassword",
        PickerKicker          = "Secure Strings",
        PickerKickerIcon      = "bi-key",
        PickerHelp            = "Choose the protected SslPassword value to bind to this setting. Secure strings created for SslPassword are listed here first.",
        DefaultSecurityDomain = ProtocolPluginSecurityCatalog.SecurityDomain)]
    [DefaultValue(null)]
    public string? SslPassword { get; set; }

    /// <summary>True when an SslPassword is stored - drives the "Keep existing" check against [SecretExists] and the CredentialField IsSet lamp.</summary>
    [Display(Name = "Pass phrase stored", Order = 4, GroupName = "TLS / Network",
        Description = "Read-only: a pass phrase is stored. Tick keep to retain it unchanged.")]
    [DefaultValue(false)]
    public bool HasSslPassword => !string.IsNullOrEmpty(SslPassword);

    /// <summary>
    /// Only relevant to a .pem certificate whose key sits in a separate file. A .pfx/.p12 carries
    /// its own key, so this stays blank.
    /// </summary>
    [Display(Name = "Client key", Order = 5, GroupName = "TLS / Network",
        Description = "Separate private key file for a .pem client certificate. Leave blank if the .pem already contains the key. Appears once Client certificate is set.",
        Prompt = "e.g. C:\\IETF\\Http\\client.key")]
    [CredentialField(FilePickerScope = FilePickerScopes.PemKeyOnly)]
    public string? ClientCertKeyPath { get; set; }

    /// <summary>
    /// Additional trusted CA bundles, one per line. HttpEgressConnection.TrustedCaFilePaths is
    /// IReadOnlyList&lt;string&gt;?; this flat string is only a compatibility snapshot for the
    /// admin renderer, so the joined newline form is stored directly.
    /// </summary>
    [Display(Name = "Additional trusted CAs", Order = 7, GroupName = "TLS / Network",
        Description = "Extra CA bundle files added to the trusted roots, one .pem/.crt/.cer/.der path per line. For internal endpoints whose certificate is not in the machine store.",
        Prompt = "e.g. C:\\IETF\\Http\\internal-ca.pem")]
    [DataType(DataType.MultilineText)]
    [DefaultValue(null)]
    public string? TrustedCaFilePaths { get; set; }

    // --- Proxy ---

    [Display(Name = "Proxy URL", Order = 1, GroupName = "Proxy",
        Description = "HTTP proxy URL for outbound requests. Blank connects directly. Applies to every subscription on this instance.",
        Prompt = "e.g. http://proxy.corp:8080")]
    [DefaultValue(null)]
    public string? ProxyUrl { get; set; }

    /// <summary>
    /// A plain setting with no CredentialField attribute, unlike ProxyPassword, which can be bound
    /// to a protected secure string.
    /// </summary>
    [Display(Name = "Proxy username", Order = 2, GroupName = "Proxy",
        Description = "Username for the proxy. Blank for an unauthenticated proxy.")]
    [DefaultValue(null)]
    public string? ProxyUsername { get; set; }

    /// <summary>
    /// Uses the same secure-string picker settings as SslPassword but names no IsSet flag. The
    /// class defines no counterpart to HasSslPassword for it.
    /// </summary>
    [Display(Name = "Proxy password", Order = 3, GroupName = "Proxy",
        Description = "Password for the proxy. Blank for an unauthenticated proxy.")]
    [DefaultValue(null)]
    [CredentialField(
        PickerKicker          = "Secure Strings",
        PickerKickerIcon      = "bi-key",
        PickerHelp            = "Choose the protected ProxyPassword value to bind to this setting. Secure strings created for ProxyPassword are listed here first.",
        DefaultSecurityDomain = ProtocolPluginSecurityCatalog.SecurityDomain)]
    public string? ProxyPassword { get; set; }

    /// <summary>
    /// Null means no separate authentication host. It pairs with ProxyPort and, per its
    /// description, matters only for Windows-integrated proxy authentication, not for routing
    /// through ProxyUrl.
    /// </summary>
    [Display(Name = "Proxy host", Order = 4, GroupName = "Proxy",
        Description = "Optional NTLM/Negotiate proxy authentication host. Only meaningful for Windows-integrated proxy auth.")]
    [DefaultValue(null)]
    public string? ProxyHost { get; set; }

    /// <summary>
    /// A nullable int, so an absent port is distinct from zero. Unlike the timing values, it
    /// carries no Range attribute.
    /// </summary>
    [Display(Name = "Proxy port", Order = 5, GroupName = "Proxy",
        Description = "Optional proxy port override. Only meaningful with Proxy host for Windows-integrated proxy auth.")]
    [DefaultValue(null)]
    public int? ProxyPort { get; set; }

    // --- Timing ---

    [Display(Name = "Request timeout (seconds)", Order = 1, GroupName = "Timing",
        Description = "Per-request HTTP timeout.")]
    [DefaultValue(30)]
    [Range(1, 3600)]
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Counts retries, not attempts. The default of 3 gives four attempts in total, and the Range
    /// floor of 0 means a single attempt with no retry.
    /// </summary>
    [Display(Name = "Max retries", Order = 2, GroupName = "Timing",
        Description = "Retries after the first attempt, on 429 or 5xx. The attempt total is this plus one. Other status codes never retry - they are a malformed request.")]
    [DefaultValue(3)]
    [Range(0, 20)]
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// DefaultValue records the default as the string "500ms", while the initializer builds the
    /// same 500 ms from a TimeSpan, so change both together. Per the description, with the defaults
    /// the waits before retries one to three would be 500 ms, 1 s and 2 s, unless a 429's
    /// Retry-After replaces them.
    /// </summary>
    [Display(Name = "Initial backoff", Order = 3, GroupName = "Timing",
        Description = "Delay before the first retry. The delay doubles each attempt up to Max retries; a 429's Retry-After header takes priority.", Prompt = "e.g. 500ms")]
    [Duration]
    [DefaultValue("500ms")]
    public Duration RetryBackoff { get; set; } = new(TimeSpan.FromMilliseconds(500));
}

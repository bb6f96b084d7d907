/*
 * Holds the settings for one HTTP egress instance, bound from its configuration section when the
 * instance is built and bound again on every config reload. The instance turns them into a
 * connection description for the sender, gives them to the writer in place, and rebuilds its
 * subscription list from Subscriptions. The Group and Display attributes lay the properties out as
 * grouped, ordered fields in the settings form, and the validator logs warnings for the connection
 * and for each subscription after each bind. Defaults come from property initializers;
 * DefaultValue attributes describe them to the form but do not assign anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.IETF.Http
{
    /// <summary>
    /// Connection, authentication, TLS, proxy and request behaviour for HTTP egress.
    ///
    /// One instance per configured destination. Each instance owns exactly one HTTP client
    /// because a client is bound to a base URL and a set of credentials; routing two
    /// destinations through one client would send one destination's token to the other.
    ///
    /// Subscriptions live in <see cref="Subscriptions"/>, so the plugin owns its settings
    /// section end to end in the settings UI.
    /// </summary>
    public sealed class HttpEgressOptions : IBridgeSettings
    {
        // --- Connection ------------------------------------------------

        [Group("Connection", Order = 0, Label = "Connection")]
        [Display(GroupName = "Connection", Name = "Base URL", Order = 1,
            Description = "Root URL every subscription's path is resolved against.", Prompt = "e.g. https://api.example.com")]
        [Required]
        public string BaseUrl { get; set; } = string.Empty;

        /// <summary>
        /// With the default of 30 seconds, a request that runs past it fails and is recorded by the
        /// connection tracker as the endpoint not answering in time, not as a refusal.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Request timeout", Order = 2,
            Description = "Per-request timeout. Bounds how long one request may block the instance pump.")]
        [DefaultValue(typeof(TimeSpan), "00:00:30")]
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The default is an empty dictionary, not null, so code reading the headers needs no null
        /// check when the section leaves them out.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Default headers", Order = 3,
            Description = "Headers applied to every request. Per-subscription headers override these. Authentication headers are added automatically.")]
        public IReadOnlyDictionary<string, string> DefaultHeaders { get; set; } =
            new Dictionary<string, string>();

        /// <summary>
        /// This is part of what the connection check builds into an HTTP handler, so a Test
        /// connection exercises the same handler setup a real request would.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Ignore SSL errors", Order = 4,
            Description = "Skip server certificate validation entirely. Prefer setting the CA certificate below instead - this disables the protection TLS exists for.")]
        public bool IgnoreSslErrors { get; set; }

        // --- TLS ---------------------------------------------------------

        [Group("TLS", Order = 1, Label = "TLS")]
        [Display(GroupName = "TLS", Name = "Server CA certificate path", Order = 1,
            Description = "PEM certificate of the CA that signed the endpoint's certificate. Use this for a private or internal CA instead of disabling verification.",
            Prompt = "e.g. /etc/selravo/certs/internal-ca.pem")]
        public string? ServerCaCertificatePath { get; set; }

        /// <summary>
        /// Loading this file happens when the handler is built, so a missing or unreadable file is
        /// reported by Test connection as a connection that cannot be set up rather than surfacing
        /// on the first POST. The check disposes the loaded client certificates afterward.
        /// </summary>
        [Display(GroupName = "TLS", Name = "Client certificate path", Order = 2,
            Description = "Client certificate for mutual TLS. A PKCS#12/PFX file, or a PEM paired with the key path below.",
            Prompt = "e.g. /etc/selravo/certs/bridge.pfx")]
        public string? ClientCertificatePath { get; set; }

        /// <summary>
        /// Only read together with a PEM client certificate; a PKCS#12/PFX carries its own key.
        /// </summary>
        [Display(GroupName = "TLS", Name = "Client certificate key path", Order = 3,
            Description = "PEM private key, when the client certificate is a PEM rather than a PKCS#12/PFX.")]
        public string? ClientCertificateKeyPath { get; set; }

        /// <summary>
        /// DataType.Password asks the form to mask the value.
        /// </summary>
        [Display(GroupName = "TLS", Name = "Client certificate password", Order = 4,
            Description = "Password protecting the client certificate file, if it has one. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? ClientCertificatePassword { get; set; }

        // --- Proxy -------------------------------------------------

        [Group("Proxy", Order = 2, Label = "Proxy")]
        [Display(GroupName = "Proxy", Name = "Proxy URL", Order = 1,
            Description = "Forward proxy for outbound requests. Leave blank to connect directly.",
            Prompt = "e.g. http://proxy.plant.local:8080")]
        public string? ProxyUrl { get; set; }

        /// <summary>
        /// Only meaningful together with ProxyUrl.
        /// </summary>
        [Display(GroupName = "Proxy", Name = "Proxy username", Order = 2,
            Description = "Username for an authenticated proxy.")]
        public string? ProxyUsername { get; set; }

        /// <summary>
        /// Masked in the form like every other secret in this class.
        /// </summary>
        [Display(GroupName = "Proxy", Name = "Proxy password", Order = 3,
            Description = "Password for an authenticated proxy. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? ProxyPassword { get; set; }

        // --- Request signing ----------------------------------------

        [Group("Signing", Order = 3, Label = "Request signing")]
        [Display(GroupName = "Signing", Name = "HMAC algorithm", Order = 1,
            Description = "HMAC over the request body, sent in a header. None disables signing. Independent of the authentication type - many webhook receivers want both.")]
        [DefaultValue(HttpSigningAlgorithm.None)]
        public HttpSigningAlgorithm SigningAlgorithm { get; set; }

        /// <summary>
        /// Only used when SigningAlgorithm is something other than None.
        /// </summary>
        [Display(GroupName = "Signing", Name = "Signing secret", Order = 2,
            Description = "Shared secret the HMAC is computed with. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? SigningSecret { get; set; }

        /// <summary>
        /// The initializer and the DefaultValue attribute carry the same text, so a bound instance
        /// and the form's default agree.
        /// </summary>
        [Display(GroupName = "Signing", Name = "Signature header", Order = 3,
            Description = "Header the signature is sent in.", Prompt = "X-Signature")]
        [DefaultValue("X-Signature")]
        public string SignatureHeader { get; set; } = "X-Signature";

        /// <summary>
        /// Null means the digest is sent with nothing in front of it.
        /// </summary>
        [Display(GroupName = "Signing", Name = "Signature prefix", Order = 4,
            Description = "Text before the digest, e.g. 'sha256=' for the GitHub-style scheme. Receivers differ; a wrong prefix looks like a bad signature.",
            Prompt = "e.g. sha256=")]
        public string? SignaturePrefix { get; set; }

        /// <summary>
        /// There is no initializer, so an instance that is never bound holds the enum's zero value;
        /// the attribute only tells the form which choice is the default.
        /// </summary>
        [Display(GroupName = "Signing", Name = "Signature encoding", Order = 5,
            Description = "How the digest is encoded. Hex is the more common convention.")]
        [DefaultValue(HttpSignatureEncoding.Hex)]
        public HttpSignatureEncoding SignatureEncoding { get; set; }

        // --- Authentication -----------------------------------------

        [Group("Authentication", Order = 1, Label = "Authentication")]
        [Display(GroupName = "Authentication", Name = "Type", Order = 1,
            Description = "None, Bearer, Basic, ApiKey, or OAuth2ClientCredentials. An InfluxDB token is ApiKey with header 'Authorization' and value 'Token <your-token>'.")]
        [DefaultValue(HttpEgressAuthType.None)]
        public HttpEgressAuthType AuthType { get; set; }

        /// <summary>
        /// Masked in the form; used only by the Bearer type.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Token", Order = 2,
            Description = "Static bearer token. Used by the Bearer type. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? Token { get; set; }

        /// <summary>
        /// Used only by the Basic type, together with Password.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Username", Order = 3,
            Description = "Used by the Basic type.")]
        public string? Username { get; set; }

        /// <summary>
        /// A 401 or 403 from the endpoint is classified as the endpoint refusing the credentials,
        /// so a wrong password shows up as a refusal, not as the endpoint being down.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Password", Order = 4,
            Description = "Used by the Basic type. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? Password { get; set; }

        /// <summary>
        /// Set either this or ApiKeyQueryParam for the ApiKey type.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "API key header", Order = 5,
            Description = "Header the API key is sent in. Used by the ApiKey type; set this or the query parameter, not both.",
            Prompt = "e.g. Authorization")]
        public string? ApiKeyHeader { get; set; }

        /// <summary>
        /// When used, the key travels in the URL instead of a header.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "API key query parameter", Order = 6,
            Description = "Query parameter the API key is sent in, when the endpoint takes it in the URL rather than a header.")]
        public string? ApiKeyQueryParam { get; set; }

        /// <summary>
        /// Masked in the form, since it holds the key itself.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "API key value", Order = 7,
            Description = "The key itself. For InfluxDB this is 'Token <your-token>' when sent in the Authorization header. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? ApiKeyValue { get; set; }

        /// <summary>
        /// A failed answer from this endpoint is classified apart from the main endpoint: a 4xx
        /// other than 408 or 429, say 401, reads as the token endpoint refusing the client
        /// credentials, while a 5xx, 408 or 429 reads as it not answering.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Token endpoint", Order = 8,
            Description = "OAuth2 token endpoint. Used by the OAuth2ClientCredentials type.")]
        public string? TokenUrl { get; set; }

        /// <summary>
        /// Sent to the token endpoint together with ClientSecret.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Client ID", Order = 9,
            Description = "Used by the OAuth2ClientCredentials type.")]
        public string? ClientId { get; set; }

        /// <summary>
        /// If the token endpoint rejects this, the failure names the OAuth2 client credentials, not
        /// the Base URL.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Client secret", Order = 10,
            Description = "Used by the OAuth2ClientCredentials type. Leave blank to keep the stored secret.")]
        [DataType(DataType.Password)]
        public string? ClientSecret { get; set; }

        /// <summary>
        /// Left null, no scope is asked for.
        /// </summary>
        [Display(GroupName = "Authentication", Name = "Scope", Order = 11,
            Description = "Optional scope requested with the client-credentials grant.")]
        public string? Scope { get; set; }

        // --- Retry -------------------------------------------------

        [Group("Retry", Order = 2, Label = "Retry")]
        [Display(GroupName = "Retry", Name = "Max attempts", Order = 1,
            Description = "Attempts per request, including the first. Only 429 and 5xx are retried; other 4xx responses fail immediately because they will not succeed on a retry.")]
        [DefaultValue(3)]
        [Range(1, 10)]
        public int MaxAttempts { get; set; } = 3;

        /// <summary>
        /// With the defaults of three attempts and one second, and the doubling the form describes,
        /// a request that keeps getting 5xx answers waits about one second before its second
        /// attempt and two before its third, unless a Retry-After header sets the wait instead.
        /// </summary>
        [Display(GroupName = "Retry", Name = "Initial backoff", Order = 2,
            Description = "Delay before the first retry, doubled each attempt. A Retry-After header on the response wins over this.")]
        [DefaultValue(typeof(TimeSpan), "00:00:01")]
        public TimeSpan InitialBackoff { get; set; } = TimeSpan.FromSeconds(1);

        // --- Subscriptions ------------------------------------------

        [Group("Subscriptions", Order = 3, Label = "Subscriptions")]
        [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1,
            Description = "Atlas value-hub subscriptions this instance posts, keyed by a name of your choice.")]
        public IReadOnlyDictionary<string, HttpEgressSubscriptionOptions> Subscriptions { get; set; } =
            ReadOnlyDictionary<string, HttpEgressSubscriptionOptions>.Empty;
    }
}

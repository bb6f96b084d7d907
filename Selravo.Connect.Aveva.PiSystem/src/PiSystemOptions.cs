using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Connect.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Authentication mode for the PI Web API HTTP client.
/// </summary>
public enum PiAuthMode
{
    /// <summary>Basic authentication with a username and password, over TLS.</summary>
    Basic = 0,

    /// <summary>Bearer authentication with an OIDC JWT acquired via the client-credentials grant.</summary>
    Bearer = 1,
}

/// <summary>Connection-scoped settings for the PI System connector.</summary>
public sealed class PiSystemOptions : IConnectorSettings
{
    #region Authentication

    /// <summary>
    /// Selects the authentication mode applied to every PI Web API request.
    /// </summary>
    [Group("Authentication", Order = 1, Label = "Authentication")]
    [Display(GroupName = "Authentication", Name = "Authentication mode", Order = 1,
        Description = "Basic (username/password over TLS) or Bearer (OIDC client-credentials).")]
    public PiAuthMode AuthMode { get; set; }

    /// <summary>Basic-auth username.</summary>
    [Display(GroupName = "Authentication", Name = "Username", Order = 2,
        Description = "Basic-auth username.")]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Basic)]
    public string? Username { get; set; }

    /// <summary>
    /// Basic-auth password. Rendered as a masked field; on edit a blank submission keeps the
    /// stored secret rather than wiping it.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Password", Order = 3,
        Description = "Basic-auth password. Leave blank to keep the stored secret.")]
    [PropertyFieldType(PropertyFieldType.ArrayText)]
    [DataType(DataType.Password)]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Basic)]
    public string? Password { get; set; }

    /// <summary>OIDC token endpoint the connector POSTs the client-credentials grant to.</summary>
    [Display(GroupName = "Authentication", Name = "Token endpoint", Order = 4, Prompt = "e.g. https://idp.example.com/connect/token",
        Description = "OIDC token endpoint the connector POSTs the client-credentials grant to.")]
    [PropertyFieldType(PropertyFieldType.Text)]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Bearer)]
    public string? TokenEndpoint { get; set; }

    /// <summary>Client-credentials client id.</summary>
    [Display(GroupName = "Authentication", Name = "Client ID", Order = 5,
        Description = "Client-credentials client id.")]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Bearer)]
    public string? ClientId { get; set; }

    /// <summary>
    /// Client-credentials client secret. Rendered as a masked field; on edit a blank submission
    /// keeps the stored secret rather than wiping it.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Client secret", Order = 6,
        Description = "Client-credentials client secret. Leave blank to keep the stored secret.")]
    [PropertyFieldType(PropertyFieldType.ArrayText)]
    [DataType(DataType.Password)]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Bearer)]
    public string? ClientSecret { get; set; }

    /// <summary>Optional OIDC scope requested with the token.</summary>
    [Display(GroupName = "Authentication", Name = "Scope", Order = 7,
        Description = "Optional OIDC scope requested with the client-credentials grant.")]
    [DisplayWhen("AuthMode", Condition.EqualTo, PiAuthMode.Bearer)]
    public string? Scope { get; set; }

    /// <summary>
    /// Skips TLS certificate validation. Off by default; opt-in only for self-signed / dev
    /// installs whose certificate the host trust store does not chain-trust.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Trust server certificate", Order = 2,
        Description = "Skip TLS certificate validation. Opt-in only, for self-signed / dev installs.")]
    [DefaultValue(false)]
    public bool TrustServerCertificate { get; set; }

    #endregion

    #region Connection

    /// <summary>
    /// Base URL of the PI Web API host, e.g. <c>https://pi-server/piwebapi</c>. The connector
    /// assembles all requests from this internally.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Base URL", Order = 1, Prompt = "e.g. https://pi-server/piwebapi",
        Description = "Base URL of the PI Web API host, e.g. https://pi-server/piwebapi. "
            + "The connector assembles all requests from this internally.")]
    [PropertyFieldType(PropertyFieldType.Text)]
    [Required]
    public string BaseUrl { get; set; } = "";

    /// <summary>Per-request timeout applied to every call against PI Web API.</summary>
    [Display(GroupName = "Connection", Name = "Request timeout", Order = 3,
        Description = "Per-request timeout applied to every call against PI Web API.")]
    [Range(typeof(TimeSpan), "00:00:01", "00:10:00", ErrorMessage = "Request timeout must be positive (at most 10 minutes).")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The history window used for a per-tag <c>GetRange</c> pushdown with no explicit time
    /// bound — the default lookback the connector falls back to when the pushdown leaves one
    /// or both ends unset.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Default lookback", Order = 4,
        Description = "History window used for a per-tag GetRange with no explicit time bound in its pushdown.")]
    [DefaultValue(typeof(TimeSpan), "01:00:00")]
    public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);

    /// <summary>How often a quiet subscribed tag's watermark is advanced (batch-mode heartbeat).</summary>
    [Display(GroupName = "Connection", Name = "Heartbeat interval", Order = 5,
        Description = "How often a quiet subscribed tag's watermark is advanced via the shared heartbeat scheduler.")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Late-arrival tolerance; the heartbeat watermark is <c>T = now - AllowedLatency</c>. Also
    /// declared on the Active ack so the host can adopt it.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Allowed latency", Order = 6,
        Description = "Late-arrival tolerance; the heartbeat watermark is T = now - AllowedLatency. Also carried on the Active ack.")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan AllowedLatency { get; set; } = TimeSpan.FromSeconds(5);

    #endregion

    #region Topics

    /// <summary>
    /// Published topics keyed by operator-chosen name (e.g. "Assembly-Line-Temps"). Each becomes
    /// a catalog binding path <c>{InstanceId}/{Topic}</c> plus a per-tag template for its name-filter scope.
    /// </summary>
    [Group("Topics", Order = 2, Label = "Topics")]
    [Display(GroupName = "Topics", Name = "Topics", Order = 1,
        Description = "Published topics keyed by operator-chosen name. Each becomes a catalog binding path "
                      + "'{InstanceId}/{Topic}' plus a per-tag template for its PI Point name-filter scope.")]
    public IReadOnlyDictionary<string, PiSystemTopicOptions> Topics { get; set; }
        = ReadOnlyDictionary<string, PiSystemTopicOptions>.Empty;

    #endregion
}

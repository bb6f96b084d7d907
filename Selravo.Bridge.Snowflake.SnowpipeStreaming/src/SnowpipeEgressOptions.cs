using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// One Snowpipe Streaming egress instance's settings: the connection, the target pipe and one dictionary of
/// named subscriptions.
/// </summary>
public sealed class SnowpipeEgressOptions : IBridgeSettings
{
    /// <summary>
    /// Snowflake account identifier used both for the control host
    /// (<c>{account}.snowflakecomputing.com</c>) and as the JWT's account - typically
    /// <c>{orgName}-{accountName}</c>.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Required]
    [Display(GroupName = "Connection", Name = "Account identifier", Order = 1,
        Description = "Snowflake account identifier, e.g. myorg-myaccount. Used for both the control host and the JWT claims.",
        Prompt = "e.g. myorg-myaccount")]
    public string AccountIdentifier { get; set; } = string.Empty;

    /// <summary>Snowflake user. Its RSA public key must be registered with <c>ALTER USER … SET RSA_PUBLIC_KEY</c>.</summary>
    [Required]
    [Display(GroupName = "Connection", Name = "User", Order = 2,
        Description = "Snowflake user. Its RSA public key must be registered with ALTER USER … SET RSA_PUBLIC_KEY, and it needs write access to the pipe.",
        Prompt = "e.g. SELRAVO_BRIDGE")]
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// PKCS#8 PEM private key matching the registered public key. Stored in plain text in the configuration -
    /// prefer <see cref="PrivateKeyPath"/>.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(GroupName = "Connection", Name = "Private key (PEM)", Order = 3,
        Description = "PKCS#8 PEM private key. Prefer the private key path instead - a key set here is stored in plain text in the configuration. Leave blank to keep the stored secret.")]
    public string? PrivateKeyPem { get; set; }

    /// <summary>
    /// Path of a PKCS#8 PEM private-key file. Preferred over <see cref="PrivateKeyPem"/>: the key stays out of
    /// the configuration.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Private key path", Order = 4,
        Description = "Path to a PKCS#8 PEM private key file. Preferred over inlining the key.",
        Prompt = "e.g. /etc/selravo/certs/snowflake_rsa_key.p8")]
    public string? PrivateKeyPath { get; set; }

    /// <summary>Passphrase for an encrypted PKCS#8 key (<c>BEGIN ENCRYPTED PRIVATE KEY</c>). An unencrypted key needs none.</summary>
    [DataType(DataType.Password)]
    [Display(GroupName = "Connection", Name = "Private key passphrase", Order = 5,
        Description = "Passphrase for an encrypted PKCS#8 key ('BEGIN ENCRYPTED PRIVATE KEY'). An unencrypted key needs none. Leave blank to keep the stored secret.")]
    public string? PrivateKeyPassphrase { get; set; }

    /// <summary>Database containing the target pipe.</summary>
    [Group("Target", Order = 1, Label = "Target")]
    [Required]
    [Display(GroupName = "Target", Name = "Database", Order = 1,
        Description = "Database holding the target pipe.",
        Prompt = "e.g. SELRAVO")]
    public string Database { get; set; } = string.Empty;

    /// <summary>Schema containing the target pipe.</summary>
    [Required]
    [Display(GroupName = "Target", Name = "Schema", Order = 2,
        Description = "Schema holding the target pipe.",
        Prompt = "e.g. PUBLIC")]
    public string Schema { get; set; } = string.Empty;

    /// <summary>
    /// Snowpipe Streaming pipe to append to. Must already exist and be created with a streaming data source;
    /// the bridge never creates it.
    /// </summary>
    [Required]
    [Display(GroupName = "Target", Name = "Pipe", Order = 3,
        Description = "Snowpipe Streaming pipe to append to. Must already exist, created with a streaming data source.",
        Prompt = "e.g. SELRAVO_VALUES_PIPE")]
    public string Pipe { get; set; } = string.Empty;

    /// <summary>Timeout for one append call, covering the hostname-discovery, channel-open and append requests.</summary>
    [Display(GroupName = "Target", Name = "Request timeout", Order = 4,
        Description = "Maximum time one append request may take before it fails.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Named subscriptions, each streamed to a Snowpipe channel. A subscription without a <c>Mode</c> is
    /// skipped with a warning.
    /// </summary>
    [Group("Subscriptions", Order = 2, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1,
        Description = "Atlas value-hub subscriptions this instance streams, keyed by a name of your choice. Each subscription becomes one Snowpipe channel.")]
    public IReadOnlyDictionary<string, SnowpipeEgressSubscriptionOptions> Subscriptions { get; set; }
        = ReadOnlyDictionary<string, SnowpipeEgressSubscriptionOptions>.Empty;
}

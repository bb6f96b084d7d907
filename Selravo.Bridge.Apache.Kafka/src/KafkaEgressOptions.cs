/*
 * Holds the settings bound from configuration for one Kafka egress instance and its named
 * subscriptions. Attributes on each property control the settings UI's groups, order, labels,
 * prompts and defaults, and add validation hints. Property initializers give the values that an
 * unbound object starts with. KafkaEgressInstance binds the outer class when it is built and again
 * on every reload. It then turns each Subscriptions entry into an EgressSubscription and skips any
 * entry the converter rejects.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Per-instance configuration for the Kafka egress plugin.
///
/// One instance is one cluster connection. For several target clusters, configure
/// several instances - each keeps its own connection, and its own health.
/// </summary>
public sealed class KafkaEgressOptions : IBridgeSettings
{
    /// <summary>
    /// This Group attribute opens the Connection group at Order 0, and the later properties join it
    /// through GroupName. The value starts empty. If a blank value reaches the connection check,
    /// the check answers Refused before it contacts any broker.
    /// </summary>
    [Group("Connection", Label = "Connection", Order = 0)]
    [Display(GroupName = "Connection", Name = "Bootstrap servers", Order = 1,
        Description = "Comma-separated host:port list of Kafka brokers to bootstrap from.",
        Prompt = "e.g. localhost:9092")]
    [Required]
    public string BootstrapServers { get; set; } = string.Empty;

    /// <summary>
    /// This property has no initializer, so an unbound object holds the enum's zero value;
    /// DefaultValue is metadata only. The connection check maps Ssl, SaslPlaintext and SaslSsl, and
    /// treats any other value as Plaintext.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Security protocol", Order = 2,
        Description = "Plaintext, Ssl, SaslPlaintext, or SaslSsl. Managed brokers normally require SaslSsl.")]
    [DefaultValue(KafkaSecurityProtocol.Plaintext)]
    public KafkaSecurityProtocol SecurityProtocol { get; set; }

    /// <summary>
    /// Like SecurityProtocol, this starts at the enum's zero value, because DefaultValue does not
    /// set the property.
    /// </summary>
    [Display(GroupName = "Connection", Name = "SASL mechanism", Order = 3,
        Description = "SASL mechanism when the security protocol includes SASL.")]
    [DefaultValue(KafkaSaslMechanism.Plain)]
    public KafkaSaslMechanism SaslMechanism { get; set; }

    [Display(GroupName = "Connection", Name = "SASL username", Order = 4,
        Description = "SASL username. For Confluent Cloud this is the API key; for the Event Hubs Kafka endpoint it is the literal $ConnectionString.")]
    public string? SaslUsername { get; set; }

    /// <summary>
    /// The Password data type marks this as a secret field. SslKeyPassword and OauthClientSecret
    /// follow the same pattern.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(GroupName = "Connection", Name = "SASL password", Order = 5,
        Description = "SASL password. For Confluent Cloud this is the API secret; for the Event Hubs Kafka endpoint it is the namespace connection string. Leave blank to keep the stored secret.")]
    public string? SaslPassword { get; set; }

    /// <summary>
    /// This opens the TLS group at Order 1. All three paths are optional and start as null.
    /// </summary>
    [Group("TLS", Label = "TLS", Order = 1)]
    [Display(GroupName = "TLS", Name = "CA certificate path", Order = 1, Prompt = "e.g. /etc/selravo/certs/kafka-ca.pem",
        Description = "PEM file containing the CA that signed the broker certificate. Needed for a private or internal CA.")]
    public string? SslCaLocation { get; set; }

    [Display(GroupName = "TLS", Name = "Client certificate path", Order = 2, Prompt = "e.g. /etc/selravo/certs/bridge.pem",
        Description = "PEM client certificate for mutual TLS. Pair with the client key below.")]
    public string? SslCertificateLocation { get; set; }

    [Display(GroupName = "TLS", Name = "Client key path", Order = 3, Prompt = "e.g. /etc/selravo/certs/bridge-key.pem",
        Description = "PEM private key matching the client certificate.")]
    public string? SslKeyLocation { get; set; }

    [DataType(DataType.Password)]
    [Display(GroupName = "TLS", Name = "Client key password", Order = 4,
        Description = "Passphrase for the client private key, if it is encrypted. Leave blank to keep the stored secret.")]
    public string? SslKeyPassword { get; set; }

    /// <summary>
    /// This is a plain bool, so it starts as false and verification stays on unless it is set.
    /// </summary>
    [Display(GroupName = "TLS", Name = "Skip certificate verification", Order = 5,
        Description = "Do not verify the broker certificate. Test clusters only - prefer supplying the CA certificate instead.")]
    public bool SkipSslVerification { get; set; }

    // === Kerberos ===

    [Group("Kerberos", Label = "Kerberos", Order = 2)]
    [Display(GroupName = "Kerberos", Name = "Service name", Order = 1, Prompt = "kafka",
        Description = "Kerberos service name of the broker principal. Almost always 'kafka'. Used only with the Gssapi mechanism.")]
    public string? SaslKerberosServiceName { get; set; }

    /// <summary>
    /// The Kerberos fields are nullable and have no defaults, so an unused mechanism leaves them
    /// null.
    /// </summary>
    [Display(GroupName = "Kerberos", Name = "Principal", Order = 2, Prompt = "e.g. selravo-bridge@EXAMPLE.COM",
        Description = "Client Kerberos principal.")]
    public string? SaslKerberosPrincipal { get; set; }

    /// <summary>
    /// If this is left null, the description's fallback applies and authentication relies on a
    /// ticket cache that is refreshed outside this code.
    /// </summary>
    [Display(GroupName = "Kerberos", Name = "Keytab path", Order = 3, Prompt = "e.g. /etc/selravo/kafka.keytab",
        Description = "Keytab file for the principal. Recommended for a service - the alternative relies on an externally-refreshed ticket cache.")]
    public string? SaslKerberosKeytab { get; set; }

    // === OAuth ===

    [Group("OAuth", Label = "OAuth", Order = 3)]
    [Display(GroupName = "OAuth", Name = "Token endpoint", Order = 1, Prompt = "e.g. https://idp.example.com/oauth2/v2.0/token",
        Description = "OIDC token endpoint for the client-credentials grant. Used only with the OAuthBearer mechanism.")]
    public string? OauthTokenEndpointUrl { get; set; }

    /// <summary>
    /// The OAuth group, opened just above at Order 3, holds nullable strings with no defaults.
    /// </summary>
    [Display(GroupName = "OAuth", Name = "Client ID", Order = 2,
        Description = "OAuth client ID for the client-credentials grant.")]
    public string? OauthClientId { get; set; }

    [DataType(DataType.Password)]
    [Display(GroupName = "OAuth", Name = "Client secret", Order = 3,
        Description = "OAuth client secret for the client-credentials grant. Leave blank to keep the stored secret.")]
    public string? OauthClientSecret { get; set; }

    [Display(GroupName = "OAuth", Name = "Scope", Order = 4,
        Description = "Optional scope requested with the client-credentials grant.")]
    public string? OauthScope { get; set; }

    /// <summary>
    /// The value is kept as the raw string that was entered; it is not split into pairs here.
    /// </summary>
    [Display(GroupName = "OAuth", Name = "Extensions", Order = 5, Prompt = "e.g. logicalCluster=lkc-abc123,identityPoolId=pool-xyz",
        Description = "Optional SASL extensions as comma-separated key=value pairs. Confluent Cloud uses this for logicalCluster and identityPoolId.")]
    public string? OauthExtensions { get; set; }

    /// <summary>
    /// GroupName puts this in the Connection group at Order 6, even though it is declared after the
    /// OAuth fields. The initializer and DefaultValue are both "selravo-bridge", so bound and
    /// unbound objects agree.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Client ID", Order = 6,
        Description = "Client identifier reported to the broker. Shows up in broker-side metrics and quotas.")]
    [DefaultValue("selravo-bridge")]
    public string ClientId { get; set; } = "selravo-bridge";

    /// <summary>
    /// This opens the Producer group at Order 4. The Range hint allows 0 to 60000 ms, so at most
    /// one minute, with a default of 20 ms.
    /// </summary>
    [Group("Producer", Order = 4, Label = "Producer")]
    [Display(GroupName = "Producer", Name = "Linger (ms)", Order = 1,
        Description = "How long the producer waits to fill a batch before sending. Higher means fewer, larger requests and more throughput, at the cost of latency.")]
    [DefaultValue(20)]
    [Range(0, 60000)]
    public int LingerMs { get; set; } = 20;

    /// <summary>
    /// The default is 1,000,000 bytes. There is no Range attribute, so the annotations accept any
    /// int.
    /// </summary>
    [Display(GroupName = "Producer", Name = "Batch size (bytes)", Order = 2,
        Description = "Maximum size of one producer batch in bytes.")]
    [DefaultValue(1000000)]
    public int BatchSize { get; set; } = 1000000;

    /// <summary>
    /// Unlike the security enums, this one has an initializer that matches its DefaultValue, so
    /// unbound objects really start at Lz4.
    /// </summary>
    [Display(GroupName = "Producer", Name = "Compression", Order = 3,
        Description = "Compression codec. Lz4 is a good default; Zstd compresses better if the broker supports it.")]
    [DefaultValue(KafkaCompression.Lz4)]
    public KafkaCompression Compression { get; set; } = KafkaCompression.Lz4;

    /// <summary>
    /// The initializer and DefaultValue are both true.
    /// </summary>
    [Display(GroupName = "Producer", Name = "Idempotent producer", Order = 4,
        Description = "Prevents duplicate records on retry. Implies acks=all. Leave enabled unless the broker does not support it.")]
    [DefaultValue(true)]
    public bool EnableIdempotence { get; set; } = true;

    /// <summary>
    /// DefaultValue converts the string "00:00:30" to a TimeSpan, which matches the 30-second
    /// initializer.
    /// </summary>
    [Display(GroupName = "Producer", Name = "Message timeout", Order = 5,
        Description = "How long a record may take to be acknowledged before the send fails. Bounds how long a dead broker can stall the instance.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan MessageTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The default is an empty read-only wrapper, so the instance can read Count and enumerate it
    /// without a null check unless binding assigns null. Each key names its subscription in the
    /// instance's warnings.
    /// </summary>
    [Group("Subscriptions", Order = 5, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1,
        Description = "Atlas value-hub subscriptions this instance publishes, keyed by a name of your choice. Each subscription produces one record per decoded row to its topic.")]
    public IReadOnlyDictionary<string, KafkaEgressSubscriptionOptions> Subscriptions { get; set; }
        = new ReadOnlyDictionary<string, KafkaEgressSubscriptionOptions>(
            new Dictionary<string, KafkaEgressSubscriptionOptions>());
}

/// <summary>
/// One Kafka egress subscription. It produces one record per decoded row.
/// </summary>
public sealed class KafkaEgressSubscriptionOptions
{
    /// <summary>
    /// Branch and Domain start empty, and unlike Mode and Topic they carry no Required attribute.
    /// </summary>
    [Display(Name = "Branch", Order = 1, Description = "Atlas branch to subscribe to.", Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    [Display(Name = "Domain", Order = 2, Description = "Atlas domain to subscribe to.", Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// The nullable type keeps an unset Mode distinct from any mode value. When conversion fails,
    /// the instance logs that Mode is unset and leaves the subscription out.
    /// </summary>
    [Display(Name = "Mode", Order = 3, Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a values subscription; TypeDescription streams the type's compiled description instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    /// <summary>
    /// These three URIs start as null; which of them matter depends on Mode.
    /// </summary>
    [Display(Name = "Type URI", Order = 4, Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes; for TypeDescription it may also name an enumeration type.", Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    [Display(Name = "Instance URI", Order = 5, Description = "Instance URI. Used by the Instance and InstanceProperty modes.", Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    [Display(Name = "Property URI", Order = 6, Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.", Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// This defaults to true through both the initializer and DefaultValue.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7,
        Description = "Emit every property on each change (true) or only changed columns (false). Full row is the safer egress default.")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    /// <summary>
    /// This is a plain bool with no default attribute, so watermarks are left out unless it is set.
    /// </summary>
    [Display(Name = "Include watermarks", Order = 8,
        Description = "Include the per-row watermark in the payload. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    /// <summary>
    /// There is no initializer and no DefaultValue, so an unbound object holds the enum's zero
    /// value.
    /// </summary>
    [Display(Name = "Enum values", Order = 9,
        Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>
    /// This opens the subscription's Produce group at Order 1. Topic is required and starts empty,
    /// and its bracketed tokens stay as literal text in this class.
    /// </summary>
    [Group("Produce", Order = 1, Label = "Produce")]
    [Display(GroupName = "Produce", Name = "Topic", Order = 1, Prompt = "e.g. selravo.values",
        Description = "Topic to produce to. Tokens: [subscription.branch], [subscription.domain], [subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], [property.name]. Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and [property.label]. [instance.@name] always means the builtin.")]
    [Required]
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// The initializer, DefaultValue and Prompt all give "[instance.@uri]". The field is not
    /// Required, so a blank key template is allowed.
    /// </summary>
    [Display(GroupName = "Produce", Name = "Record key", Order = 2, Prompt = "[instance.@uri]",
        Description = "Record-key template. [instance.@uri] (the default) keeps each instance's records ordered on one partition. Blank round-robins for throughput and gives up ordering. For a type description subscription the instance token resolves empty and the record is unkeyed; use [type.uri] to key by type. Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and [property.label]. [instance.@name] always means the builtin.")]
    [DefaultValue("[instance.@uri]")]
    public string MessageKey { get; set; } = "[instance.@uri]";
}

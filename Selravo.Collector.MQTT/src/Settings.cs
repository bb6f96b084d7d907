/*
 * Defines the configuration an MQTT collector is set up with: broker connection and TLS options,
 * credentials, a client certificate source, and a list of subscriptions that each describe topics,
 * delivery level and how payloads become tags. Beyond plain get/set properties, everything these
 * types carry is attribute metadata: labels, help text, order, grouping, defaults, masking and
 * conditions for showing a field. Settings is the root and holds nested Subscription and
 * MqttCertificateProvider objects, while three enums nested in Subscription give its fixed
 * choices. Most properties are nullable and start out null, so any reader must handle null; only
 * four Subscription members get initial values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Collector.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Collector.MQTT;

/// <summary>
/// Root settings object, exposed through the ICollectorSettings interface; its nested lists and
/// certificate object are all optional references.
/// </summary>
public sealed class Settings : ICollectorSettings
{
    /// <summary>
    /// Only the first property of each group carries a Group attribute (Order 0, 1 and 2 here);
    /// later properties join a group just by repeating the same GroupName string, so renaming a
    /// group means changing every matching GroupName.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Host", Description = "The hostname or IP address of the MQTT broker to connect to", Prompt = "e.g. broker.example.com", Order = 1)]
    [Required]
    public string? Host { get; set; }

    /// <summary>
    /// DefaultValueAttribute is metadata only and never assigns the property, so Port stays null
    /// until set, and Required then treats a null Port as invalid.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Port", Description = "The port number of the MQTT broker", Prompt = "1883", Order = 2)]
    [DefaultValue("1883")]
    [Required]
    public int? Port { get; set; }

    /// <summary>
    /// Nullable, so three states exist; the Certificate condition below compares against true, so
    /// both null and false differ from it.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Use TLS", Description = "Specifies whether to use TLS/SSL for secure communication with the broker", Order = 3)]
    [DefaultValue(false)]
    public bool? UseTls { get; set; }

    /// <summary>
    /// A plain bool, so unlike UseTls it is false rather than null when never set.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Disable Hostname Verification", Description = "Specifies whether to Disable Hostname Verification for secure communication with the broker", Order = 4)]
    [DefaultValue(false)]
    public bool DisableHostnameVerification { get; set; }

    [Display(GroupName = "Connection", Name = "Client Identifier", Description = "Specifies a unique identifier that identifies the client connecting to the broker", Prompt = "e.g. my-client-id", Order = 4)]
    public string? ClientId { get; set; }

    /// <summary>
    /// The DisplayWhen condition ties this to UseTls being true; the object itself is still stored
    /// and read whatever UseTls holds.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Certificate", Description = "The certificate required to communicate with the MQTT broker", Order = 5)]
    [DisplayWhen(nameof(UseTls), Condition.EqualTo, true)]
    public MqttCertificateProvider? Certificate { get; set; }

    /// <summary>
    /// Starts the second group; with no Required attribute, a null Username is accepted by
    /// validation.
    /// </summary>
    [Group("Authentication", Order = 1, Label = "Authentication")]
    [Display(GroupName = "Authentication", Name = "Username", Description = "The username required to authenticate with the MQTT broker", Order = 1)]
    public string? Username { get; set; }

    /// <summary>
    /// PasswordPropertyText(true) marks the value for masked entry; it does not encrypt or hide the
    /// stored string.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Password", Description = "The password required to authenticate with the MQTT broker. Leave blank to keep the stored secret.", Order = 2)]
    [PasswordPropertyText(true)]
    public string? Password { get; set; }

    /// <summary>
    /// Null and an empty list are both allowed here, since the property has no Required attribute.
    /// </summary>
    [Group("Subscriptions", Order = 2, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Description = "A list of subscriptions", Order = 1)]
    public List<Subscription>? Subscriptions { get; set; }
    
    /// <summary>
    /// One subscription entry, whose GroupNames (Topics, Delivery, Payload, Filter, Tagname,
    /// Fields) have no Group attribute inside this class.
    /// </summary>
    public sealed class Subscription
    {
        /// <summary>
        /// RequiredAttribute only rejects null and, for strings, empty text, so this initialised
        /// empty list passes validation even with no topics in it.
        /// </summary>
        [Display(GroupName = "Topics", Name = "Topics", Description = "Topics are case-sensitive and composed of one or more levels, separated by a forward slash (\"/\"). \"+\" represents a single-level wildcard (e.g. \"rooms/+/temperature\"). \"#\" represents a multi-level wildcard that can only be used as the last character in the topic, preceded by a forward slash (e.g. \"rooms/#\"). Avoid leading or trailing slashes. Avoid empty topics (e.g. \"rooms//temperature\")", Order = 1)]
        [Required]
        public List<string> Topics { get; set; } = [];
        
        [Display(GroupName = "Topics", Name = "Topic Definition", Description = "A slash-delimited string describing the semantic keys for each topic segment. Topic segments beyond those defined here will be ignored.", Prompt = "e.g. company/site/area/machine", Order = 2)]
        public string? TopicDefinition { get; set; }

        /// <summary>
        /// Defaults to ExactlyOnce both in metadata and through the initializer, so a new
        /// Subscription really holds that value.
        /// </summary>
        [Display(GroupName = "Delivery", Name = "Quality of Service", Description = "The MQTT Quality of Service required for topics on this subscription", Order = 1)]
        [DefaultValue(QualityOfServiceTypes.ExactlyOnce)]
        public QualityOfServiceTypes QoS { get; set; } = QualityOfServiceTypes.ExactlyOnce;
        
        /// <summary>
        /// Required can never fail on this non-nullable enum; the initializer matters because the
        /// default value 0 is not a named member of PayloadTypes.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Type", Description = "The shape of the payload expected from topics on this subscription", Order = 1)]
        [DefaultValue(PayloadTypes.Simple)]
        [Required]
        public PayloadTypes Type { get; set; } = PayloadTypes.Simple;
        
        /// <summary>
        /// Shown only when Type is not Simple, that is for JsonSimple (2) and JsonStructured (3).
        /// </summary>
        [Display(GroupName = "Payload", Name = "Timestamp Type", Description = "The expected timestamp format", Order = 5)]
        [DefaultValue(TimestampTypes.UNIXSeconds)]
        [DisplayWhen(nameof(Type), Condition.NotEqualTo, PayloadTypes.Simple)]
        public TimestampTypes TimestampType { get; set; } = TimestampTypes.UNIXSeconds;
        
        /// <summary>
        /// This and the next two fields are conditioned on JsonStructured alone, so JsonSimple
        /// never shows them.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Value Field", Description = "The value field", Prompt = "e.g. value", Order = 6)]
        [DisplayWhen(nameof(Type), Condition.EqualTo, PayloadTypes.JsonStructured)]
        public string? ValueField { get; set; }
        
        [Display(GroupName = "Payload", Name = "Quality Field", Description = "The quality field", Prompt = "e.g. properties.Quality.value", Order = 7)]
        [DisplayWhen(nameof(Type), Condition.EqualTo, PayloadTypes.JsonStructured)]
        public string? QualityField { get; set; }
        
        [Display(GroupName = "Payload", Name = "UOM Fields", Description = "The UOM field, as a dot-delimited path relative to the payload root. If multiple fields are specified, the last one found will be used", Order = 8)]
        [DisplayWhen(nameof(Type), Condition.EqualTo, PayloadTypes.JsonStructured)] 
        public List<string>? UOMFields { get; set; }

        /// <summary>
        /// Shares Order 2 with the next property inside the Payload group.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Tagname Fields", Description = "The tagname field, as a dot-delimited path relative to the payload root. If multiple fields are specified, their values will be concatenated, separated by the delimiter. Only builds the tagname for structured JSON; for simple JSON the tagname comes from the flattened payload path and these fields are instead excluded from becoming tags", Order = 2)]
        [DisplayWhen(nameof(Type), Condition.NotEqualTo, PayloadTypes.Simple)]
        public List<string>? TagnameFields { get; set; }
        
        /// <summary>
        /// DefaultValue(true) is metadata only; the property itself starts null, so code that wants
        /// the default must treat null as true itself.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Tagname Includes Topic", Description = "Tagnames will include the MQTT topic. Topic paths will be separated by the Tagname Delimiter setting.", Order = 2)]
        [DisplayWhen(nameof(Type), Condition.NotEqualTo, PayloadTypes.Simple)]
        [DefaultValue(true)]
        public bool? TagnameIncludesTopic { get; set; }

        /// <summary>
        /// Has no DisplayWhen, so it is offered for every payload type, Simple included; like the
        /// other string defaults, "/" is metadata and the property starts null.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Tagname Delimiter", Description = "The delimiter used when combining fields to concatenate a tagname", Prompt = "/", Order = 3)]
        [DefaultValue("/")]
        public string? TagnameDelimiter { get; set; }

        /// <summary>
        /// A list rather than a single path, so several candidate timestamp locations can be tried
        /// in order.
        /// </summary>
        [Display(GroupName = "Payload", Name = "Timestamp Fields", Description = "The timestamp field, as a dot-delimited path relative to the payload root (e.g. header.timestamp). If multiple fields are specified, the first one found that can be converted will be used. If none are found the message arrival time is used", Prompt = "e.g. timestamp", Order = 4)]
        [DisplayWhen(nameof(Type), Condition.NotEqualTo, PayloadTypes.Simple)]
        public List<string>? TimestampFields { get; set; }
        
        /// <summary>
        /// Stored as a raw string; nothing here checks that it is a valid regular expression.
        /// </summary>
        [Display(GroupName = "Filter", Name = "Exclusion Filter (Regex)", Description = "A tag filter is a case-sensitive regex string applied to the resultant tagname to exclude specific tags", Prompt = "e.g. Line 1|.*RPM$", Order = 2)]
        public string? Filter { get; set; }

        /// <summary>
        /// Literal strings, not patterns, unlike Filter above.
        /// </summary>
        [Display(GroupName = "Tagname", Name = "Ignore Parts", Description = "A list of plain text strings to remove from the tag name. Each entry is matched literally and replaced with an empty string, then any leading or trailing delimiters are trimmed. Applied before buffering. Example: add \"factory/building1/\" to strip that prefix from every tag name.", Order = 3)]
        public List<string>? IgnoreParts { get; set; }
        
        [Display(GroupName = "Fields", Name = "Fields", Description = "Metadata key value pairs applied to all tags in this subscription. Use constant values, or square bracket placeholders that represent segments in the Topic Definition (e.g. [Topic:site]), or values from the message payload as a dot-delimited path relative to the payload root (e.g. [Payload:device.Id]).", Order = 8)]
        public Dictionary<string, string>? Fields { get; set; }
        
        /// <summary>
        /// No explicit values, so the members take 0, 1 and 2 in declaration order, the same
        /// numbers MQTT uses for these three delivery levels.
        /// </summary>
        public enum QualityOfServiceTypes
        {
            [Display(Name = "At most once", Description = "The message arrives at the receiver either once or not at all, \"fire and forget\"", Order = 1)]AtMostOnce,
            [Display(Name = "At least once", Description = "Ensures that the message arrives at the receiver at least once", Order = 2)]AtLeastOnce,
            [Display(Name = "Exactly once", Description = "For use when neither loss nor duplication of messages are acceptable", Order = 3)]ExactlyOnce
        }
        
        /// <summary>
        /// Numbering starts at 1, so an unset (zero) PayloadTypes value matches no member.
        /// </summary>
        public enum PayloadTypes
        {
            [Display(Name = "Simple (Primitives)", Order = 1)]Simple = 1,
            [Display(Name = "Json (Simple)", Order = 2)]JsonSimple = 2,
            [Display(Name = "Json (Structured)", Order = 3)]JsonStructured = 3
        }

        /// <summary>
        /// Also starts at 1; the example values in the descriptions differ only by the factor 1000
        /// between seconds and milliseconds.
        /// </summary>
        public enum TimestampTypes
        {
            [Display(Name = "UNIX (seconds)", Description = "Seconds since 1970-01-01 00:00:00 UTC (e.g. 1689526200.234456)", Order = 1)]UNIXSeconds = 1,
            [Display(Name = "UNIX (milliseconds)", Description = "Milliseconds since 1970-01-01 00:00:00 UTC (e.g. 1689526200234.456)", Order = 2)]UNIXMilliseconds = 2,
            [Display(Name = "Date and time string", Description = "Date and time string (e.g. 2024-07-28T14:30:03Z or 2024-07-28T12:30:03+02:00)", Order = 3)]String = 3
        }
    }
    
    /// <summary>
    /// Holds two ways to find a certificate, a file path with password or a store lookup by
    /// thumbprint or subject, all optional and all nullable except AllowInvalid.
    /// </summary>
    public sealed class MqttCertificateProvider
    {
        [Display(GroupName = "Certificate", Name = "Certificate File Path", Description = "File location of the certificate", Prompt = "e.g. C:\\certs\\mqtt-client.pfx", Order = 1)]
        public string? Path { get; set; }
        
        [Display(GroupName = "Certificate", Name = "Certificate Password", Description = "Password of the certificate. Leave blank to keep the stored secret.", Order = 2)]
        [PasswordPropertyText(true)]
        public string? Password { get; set; }

        /// <summary>
        /// Stored as a plain string; no format or length is enforced here.
        /// </summary>
        [Display(GroupName = "Certificate", Name = "Certificate Thumbprint", Description = "Thumbprint of the certificate to look up in the store. Tried first when set, with the subject as the fallback", Prompt = "e.g. 9F3A1C5E7B2D4F60A8C1E3B5D7F90214A6C8E0B2", Order = 3)]
        public string? Thumbprint { get; set; }

        [Display(GroupName = "Certificate", Name = "Certificate Subject", Description = "Subject name of the certificate to look up in the store. Used when no thumbprint is set, or when the thumbprint matches nothing", Prompt = "e.g. CN=collector01.plant.local", Order = 4)]
        public string? Subject { get; set; }
        
        /// <summary>
        /// Location and Store are free strings rather than enums, so any value is accepted at this
        /// level and must be parsed by whatever reads them.
        /// </summary>
        [Display(GroupName = "Certificate", Name = "Store Location", Description = "Store location of the certificate", Order = 5)]
        [DefaultValue("LocalMachine")]
        public string? Location { get; set; }
        
        [Display(GroupName = "Certificate", Name = "Store Name", Description = "Store name of the certificate", Order = 6)]
        [DefaultValue("My")]
        public string? Store { get; set; }
        
        /// <summary>
        /// A plain bool, so it is false unless explicitly set, matching its DefaultValue metadata.
        /// </summary>
        [Display(GroupName = "Certificate", Name = "Allow Invalid", Description = "Allow invalid certificates from the server", Order = 7)]
        [DefaultValue(false)]
        public bool AllowInvalid { get; set; }
    }
}

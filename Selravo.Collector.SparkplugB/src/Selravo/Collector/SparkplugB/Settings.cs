/*
 * Holds the settings for a collector that connects to an MQTT broker and subscribes to topics
 * carrying Sparkplug B payloads. The settings cover the connection, authentication, an optional
 * TLS certificate, and a list of subscriptions, each with its own topics, delivery level, metric
 * filters and sequence and rebirth timing. The attributes tell a settings UI how to group, order,
 * label, validate, mask and conditionally show each property. DefaultValue attributes only
 * describe a default and do not assign it. Unless something reads them, the nullable properties
 * stay null until set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Collector.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Collector.SparkplugB
{

    /// <summary>
    /// Most properties are nullable, so a value that was never set can be told apart from one that
    /// was set to false or zero.
    /// </summary>
    public sealed class Settings : ICollectorSettings
    {
        /// <summary>
        /// The Group attribute sits on the first property of each section. Host opens Connection
        /// (order 0), Username opens Authentication (1) and Subscriptions opens Subscriptions (2).
        /// </summary>
        [Group("Connection", Order = 0, Label = "Connection")]
        [Display(GroupName = "Connection", Name = "Host", Description = "The hostname or IP address of the MQTT broker to connect to", Prompt = "e.g. broker.example.com", Order = 1)]
        [Required]
        public string? Host { get; set; }

        /// <summary>
        /// The default is stored as the string "1883" while the property is int?, so anything
        /// reading the attribute must convert it to a number.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Port", Description = "The port number of the MQTT broker", Prompt = "1883", Order = 2)]
        [DefaultValue("1883")]
        [Required]
        public int? Port { get; set; }

        /// <summary>
        /// Certificate uses a DisplayWhen condition of equal to true on this property, so it is
        /// shown only when UseTls is true. Both null and false leave it hidden.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Use TLS", Description = "Specifies whether to use TLS/SSL for secure communication with the broker", Order = 3)]
        [DefaultValue(false)]
        public bool? UseTls { get; set; }

        /// <summary>
        /// This property is not nullable, so an unset value is plain false, unlike UseTls.
        /// </summary>
        [Display(GroupName = "Connection", Name = "Disable Hostname Verification", Description = "Specifies whether to Disable Hostname Verification for secure communication with the broker", Order = 4)]
        [DefaultValue(false)]
        public bool DisableHostnameVerification { get; set; }

        [Display(GroupName = "Connection", Name = "Client Identifier", Description = "Specifies a unique identifier that identifies the client connecting to the broker", Prompt = "e.g. my-client-id", Order = 5)]
        public string? ClientId { get; set; }

        [Display(GroupName = "Connection", Name = "Certificate", Description = "The certificate required to communicate with the MQTT broker", Order = 5)]
        [DisplayWhen(nameof(UseTls), Condition.EqualTo, true)]
        public MqttCertificateProvider? Certificate { get; set; }

        [Group("Authentication", Order = 1, Label = "Authentication")]
        [Display(GroupName = "Authentication", Name = "Username", Description = "The username required to authenticate with the MQTT broker", Order = 6)]
        public string? Username { get; set; }

        [Display(GroupName = "Authentication", Name = "Password", Description = "The password required to authenticate with the MQTT broker. Leave blank to keep the stored secret.", Order = 7)]
        [PasswordPropertyText(true)]
        public string? Password { get; set; }

        /// <summary>
        /// The list may be null or empty, and both mean no subscriptions are configured.
        /// </summary>
        [Group("Subscriptions", Order = 2, Label = "Subscriptions")]
        [Display(GroupName = "Subscriptions", Name = "Subscriptions", Description = "A list of subscriptions", Order = 1)]
        public List<Subscription>? Subscriptions { get; set; }

        /// <summary>
        /// Each subscription is an independent set of topics with its own payload type, delivery
        /// level, filters, tag name cleanup and Sparkplug session handling, so several can run side
        /// by side with different rules.
        /// </summary>
        public sealed class Subscription
        {
            /// <summary>
            /// The initializer and DefaultValue(1) agree, because Simple is declared as 1.
            /// </summary>
            [Display(GroupName = "Payload", Name = "Type", Description = "The data format of the payload expected from topics on this subscription", Order = 1)]
            [DefaultValue(1)]
            [Required]
            public PayloadTypes Type { get; set; } = PayloadTypes.Simple;

            /// <summary>
            /// The enum values 0, 1 and 2 line up with MQTT QoS levels 0, 1 and 2, so the number
            /// can be passed through as the level.
            /// </summary>
            [Display(GroupName = "Delivery", Name = "Quality of Service", Description = "The MQTT Quality of Service required for topics on this subscription", Order = 1)]
            [DefaultValue(QualityOfServiceTypes.AtLeastOnce)]
            public QualityOfServiceTypes? QoS { get; set; }

            [Display(GroupName = "Filter", Name = "Exclusion Filter (Regex)", Description = "A tag filter is a case-sensitive regex string applied to the resultant tagname to exclude specific tags", Prompt = "e.g. Line 1|.*RPM$", Order = 2)]
            public string? Filter { get; set; }

            [Display(GroupName = "Filter", Name = "Include Transient Metrics", Description = "Historize metrics flagged is_transient in their BIRTH (the Sparkplug spec says these should not be stored)", Order = 3)]
            [DefaultValue(false)]
            public bool? IncludeTransientMetrics { get; set; }

            [Display(GroupName = "Filter", Name = "Include Housekeeping Metrics", Description = "Historize bdSeq, Node Control/* and Device Control/* metrics. Turn off to drop Sparkplug session and control plumbing. Properties/* metrics are always kept", Order = 4)]
            [DefaultValue(true)]
            public bool? IncludeHousekeepingMetrics { get; set; }

            [Display(GroupName = "Tagname", Name = "Ignore Parts", Description = "A list of plain text strings to remove from the tag name. Each entry is matched literally and replaced with an empty string, then any leading or trailing separators are trimmed. Example: add \"GroupID/NodeID/\" to strip that prefix from every tag name.", Order = 3)]
            public List<string>? IgnoreParts { get; set; }

            /// <summary>
            /// The list starts empty rather than null. On a non-string property, Required checks
            /// only for null, so an empty list still passes validation.
            /// </summary>
            [Display(GroupName = "Topics", Name = "Topics", Description = "Topics are case-sensitive and composed of one or more levels, separated by a forward slash (\"/\"). \"+\" represents a single-level wildcard (e.g. \"rooms/+/temperature\"). \"#\" represents a multi-level wildcard that can only be used as the last character in the topic, preceded by a forward slash (e.g. \"rooms/#\"). Avoid leading or trailing slashes. Avoid empty topics (e.g. \"rooms//temperature\")", Order = 1)]
            [Required]
            public List<string> Topics { get; set; } = new List<string>();

            /// <summary>
            /// When true, the birth and sequence checks that the rebirth settings below tune are
            /// switched off.
            /// </summary>
            [Display(GroupName = "Topics", Name = "Ignore Sequence", Description = "Ignore sequence and birth requests. Log NData and DData as received.", Order = 1)]
            [DefaultValue(false)]
            public bool? SkipBirthAndSequenceValidation { get; set; }

            /// <summary>
            /// This value is in seconds, while ReorderTimeoutMilliseconds below is in milliseconds.
            /// </summary>
            [Display(GroupName = "Rebirth", Name = "Rebirth Retry Timeout (seconds)", Description = "Time to wait before resending rebirth command if no birth received", Prompt = "30", Order = 3)]
            [DefaultValue(30)]
            public int? RebirthTimeoutSeconds { get; set; }

            [Display(GroupName = "Rebirth", Name = "Rebirth Max Retries", Description = "Maximum number of rebirth retry attempts (0 = no retries)", Prompt = "3", Order = 4)]
            [DefaultValue(3)]
            public int? RebirthMaxRetries { get; set; }

            /// <summary>
            /// The default of 2000 milliseconds gives a missing sequence number 2 seconds to
            /// arrive.
            /// </summary>
            [Display(GroupName = "Rebirth", Name = "Sequence Reorder Timeout (milliseconds)", Description = "Time to wait for a missing sequence number before requesting a rebirth. Data is always kept. 0 = request immediately", Prompt = "2000", Order = 5)]
            [DefaultValue(2000)]
            public int? ReorderTimeoutMilliseconds { get; set; }

            /// <summary>
            /// Only one payload format is defined, and the UI shows its value 1 as "SparkplugB".
            /// </summary>
            public enum PayloadTypes
            {
                [Display(Name = "SparkplugB", Order = 1)]
                Simple = 1
            }

            public enum QualityOfServiceTypes
            {
                [Display(Name = "At most once", Description = "The message arrives at the receiver either once or not at all, \"fire and forget\"", Order = 1)]
                AtMostOnce = 0,

                [Display(Name = "At least once", Description = "Ensures that the message arrives at the receiver at least once", Order = 2)]
                AtLeastOnce = 1,

                [Display(Name = "Exactly once", Description = "For use when neither loss nor duplication of messages are acceptable", Order = 3)]
                ExactlyOnce = 2
            }
        }

        /// <summary>
        /// Describes where the client certificate comes from: a file at Path opened with Password,
        /// or a certificate store searched by Thumbprint and then by Subject.
        /// </summary>
        public sealed class MqttCertificateProvider
        {
            [Display(GroupName = "Certificate", Name = "Certificate File Path", Description = "File location of the certificate", Prompt = "e.g. C:\\certs\\mqtt-client.pfx", Order = 1)]
            public string? Path { get; set; }

            [Display(GroupName = "Certificate", Name = "Certificate Password", Description = "Password of the certificate. Leave blank to keep the stored secret.", Order = 2)]
            [PasswordPropertyText(true)]
            public string? Password { get; set; }

            [Display(GroupName = "Certificate", Name = "Certificate Thumbprint", Description = "Thumbprint of the certificate to look up in the store. Tried first when set, with the subject as the fallback", Prompt = "e.g. 9F3A1C5E7B2D4F60A8C1E3B5D7F90214A6C8E0B2", Order = 3)]
            public string? Thumbprint { get; set; }

            [Display(GroupName = "Certificate", Name = "Certificate Subject", Description = "Subject name of the certificate to look up in the store. Used when no thumbprint is set, or when the thumbprint matches nothing", Prompt = "e.g. CN=collector01.plant.local", Order = 4)]
            public string? Subject { get; set; }

            /// <summary>
            /// Location and Store are plain strings rather than enums. Their defaults
            /// "LocalMachine" and "My" match the .NET StoreLocation.LocalMachine and StoreName.My
            /// member names, so they must be parsed before use.
            /// </summary>
            [Display(GroupName = "Certificate", Name = "Store Location", Description = "Store location of the certificate", Order = 5)]
            [DefaultValue("LocalMachine")]
            public string? Location { get; set; }

            [Display(GroupName = "Certificate", Name = "Store Name", Description = "Store name of the certificate", Order = 6)]
            [DefaultValue("My")]
            public string? Store { get; set; }

            /// <summary>
            /// Unlike most settings here, this one is a non-nullable bool with an explicit
            /// initializer, so it is false unless set.
            /// </summary>
            [Display(GroupName = "Certificate", Name = "Allow Invalid", Description = "Allow invalid certificates from the server", Order = 7)]
            [DefaultValue(false)]
            public bool AllowInvalid { get; set; } = false;
        }
    }
}

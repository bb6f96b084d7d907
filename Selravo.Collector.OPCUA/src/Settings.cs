/*
 * Holds the user-editable configuration of an OPC UA collector as properties whose attributes
 * describe how each one is grouped, labelled, ordered and validated. Each Group attribute sits on
 * the first property of its section, next to that property's Display attribute, and the later
 * properties join the section by GroupName and Order. OptionsSource names a method on this class
 * that returns a fixed choice list. Most settings are nullable and start as null, so the consuming
 * code decides what an absent value means. The Defaults class gathers the constants that the
 * Browsing and Transport DefaultValue attributes report, and Subscription gives each topic list
 * its own settings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Collector.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Schema;

namespace Selravo.Collector.OPCUA;

/// <summary>
/// Sealed settings type handed around through ICollectorSettings; every member is a plain
/// auto-property, a constant or an option-list method, with no logic run on assignment.
/// </summary>
public sealed class Settings : ICollectorSettings
{
    /// <summary>
    /// Attributes attach to the next member whatever blank lines lie between, so this Group
    /// attribute and the Display attribute below both decorate Url. Url starts as an empty string
    /// rather than null, and Required rejects empty strings by default, so a Url that was never set
    /// fails validation.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]

    [Display(GroupName = "Connection", Name = "Url", Description = "The fully qualified url for the OPC UA server", Prompt = "e.g. opc.tcp://plc01.plant.local:4840", Order = 1)][Required]
    public string Url { get; set; } = "";

    /// <summary>
    /// Declared uint? unlike the other timing values, so a negative session timeout cannot be
    /// stored; null leaves the choice of value to the consumer.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Session Timeout (ms)", Description = "Timeout of the OPC UA session in milliseconds. Default value is 60000.", Prompt = "60000", Order = 2)]
    public uint? SessionTimeout { get; set; }

    [Display(GroupName = "Connection", Name = "Keep Alive Period (ms)", Description = "Interval, in milliseconds, between periodic Keep Alive signals sent to the OPC UA server to confirm it is reachable. Default value is 10000.", Prompt = "10000", Order = 3)]
    public int? KeepAlivePeriod { get; set; }

    [Display(GroupName = "Connection", Name = "Reconnect Period (ms)", Description = "Maximum interval, in milliseconds, between periodic attempts to reconnect to the OPC UA server. Reconnection attempts will start immediately, but then exponentially backoff until this maximum period is reached. Default value is 15000.", Prompt = "15000", Order = 4)]
    public int? ReconnectPeriodMaximum { get; set; }

    /// <summary>
    /// Measured in minutes while the settings above use milliseconds, so 30 here equals 30 × 60000
    /// = 1800000 ms when compared with them.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Refresh Interval (min)", Description = "Interval, in minutes, between periodic queries of the OPC UA server's namespace. A lower value results in more frequent checks and faster updates, while a higher value reduces network traffic at the expense of update latency. The default is 30 minutes.", Prompt = "30", Order = 5)]
    public int? BrowseInterval { get; set; }

    [Group("Authentication", Order = 1, Label = "Authentication")]

    [Display(GroupName = "Authentication", Name = "Username", Description = "The username required to authenticate with the OPC UA Server", Order = 1)]
    public string? Username { get; set; }

    /// <summary>
    /// PasswordPropertyText(true) only marks the value for masked entry in property editors; the
    /// string itself is stored and read like any other property.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Password", Description = "The password required to authenticate with the OPC UA Server. Leave blank to keep the stored secret.", Order = 2)]
    [PasswordPropertyText(true)]
    public string? Password { get; set; }

    [Group("Security", Order = 2, Label = "Security")]

    [Display(GroupName = "Security", Name = "Security Policy", Description = "Defines the encryption and hashing algorithm used to secure OPC UA communications.", Order = 1)]
    [OptionsSource(nameof(GetSecurityPolicyOptions))]
    public string? SecurityPolicy { get; set; }

    /// <summary>
    /// Using nameof for the OptionsSource argument keeps the reference valid if the option method
    /// is renamed.
    /// </summary>
    [Display(GroupName = "Security", Name = "Security Mode", Description = "Defines how the security policy is applied to message exchanges.", Order = 2)]
    [OptionsSource(nameof(GetSecurityModeOptions))]
    public string? SecurityMode { get; set; }

    /// <summary>
    /// Builds a new list on every call. The "None" entry has a null Value, so choosing it leaves
    /// SecurityPolicy null, the same state as never setting it; every other entry uses the policy
    /// name as both value and label.
    /// </summary>
    public IEnumerable<PropertyOptionValue> GetSecurityPolicyOptions() => new List<PropertyOptionValue>
    {
        new() { Value = null, Text = "None" },
        new() { Value = "Basic256", Text = "Basic256" },
        new() { Value = "Basic128Rsa15", Text = "Basic128Rsa15" },
        new() { Value = "Basic256Sha256", Text = "Basic256Sha256" },
        new() { Value = "Aes128_Sha256_RsaOaep", Text = "Aes128_Sha256_RsaOaep" },
        new() { Value = "Aes256_Sha256_RsaPss", Text = "Aes256_Sha256_RsaPss" }
    };

    /// <summary>
    /// Same shape as the policy list; only SignAndEncrypt shows a label different from its stored
    /// value.
    /// </summary>
    public IEnumerable<PropertyOptionValue> GetSecurityModeOptions() => new List<PropertyOptionValue>
    {
        new() { Value = null, Text = "None" },
        new() { Value = "Sign", Text = "Sign" },
        new() { Value = "SignAndEncrypt", Text = "Sign and Encrypt" }
    };

    [Group("Certificate", Order = 3, Label = "Certificate")]

    [Display(GroupName = "Certificate", Name = "Application Subject", Description = "Used to uniquely identify the client application (CN=Common Name, O=Organization, OU=Department, C=Country, DC=Domain Component)", Prompt = "e.g. CN=Selravo Historian, DC=selravo, DC=com", Order = 1)]
    public string? ApplicationSubjectName { get; set; }

    [Display(GroupName = "Certificate", Name = "Application Store", Description = "Specifies the directory where an application's certificates and private keys are stored. Default: on Windows the OPC Foundation machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\MachineDefault); elsewhere {Certificates}/opcua/pki/own, shared by every OPC UA collector on this host", Prompt = "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\MachineDefault", Order = 2)]
    public string? ApplicationStorePath { get; set; }

    [Display(GroupName = "Certificate", Name = "Trusted Issuer Store", Description = "Specifies the directory that stores certificates from trusted Certificate Authorities. Default: on Windows the OPC Foundation machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Certificate Authorities); elsewhere {Certificates}/opcua/pki/issuer, shared by every OPC UA collector on this host", Prompt = "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Certificate Authorities", Order = 3)]
    public string? TrustedIssuerStorePath { get; set; }

    [Display(GroupName = "Certificate", Name = "Trusted Peer Store", Description = "Specifies the directory that contains certificates of other trusted OPC UA clients and servers. Default: on Windows the OPC Foundation machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Applications); elsewhere {Certificates}/opcua/pki/trusted, shared by every OPC UA collector on this host", Prompt = "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Applications", Order = 4)]
    public string? TrustedPeerStorePath { get; set; }

    [Display(GroupName = "Certificate", Name = "Rejected Store", Description = "Specifies the directory where certificates are placed if they are not trusted or do not pass validation checks. Default: on Windows the OPC Foundation machine store (%CommonApplicationData%\\OPC Foundation\\CertificateStores\\RejectedCertificates); elsewhere {Certificates}/opcua/pki/rejected, shared by every OPC UA collector on this host", Prompt = "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\RejectedCertificates", Order = 5)]
    public string? RejectedStorePath { get; set; }

    /// <summary>
    /// Nullable, so null is a third state apart from false, and how null is treated is left to the
    /// consumer.
    /// </summary>
    [Display(GroupName = "Certificate", Name = "Accept Untrusted Certificates", Description = "Allows automatic acceptance of untrusted certificates", Order = 6)]
    public bool? AutoAcceptUntrusted { get; set; }

    /// <summary>
    /// DefaultValue does not assign the property, which stays null until set. Range accepts null,
    /// so an empty setting passes validation and only a number outside the bounds fails; with
    /// inclusive bounds, 0 passes here.
    /// </summary>
    [Group("Browsing", Order = 4, Label = "Browsing")]

    [Display(GroupName = "Browsing", Name = "Max References Per Browse", Description = "Maximum number of child references requested per Browse call. Large folders are then read in pages using continuation points, which keeps every response under the server's and the client's message size limits. 0 lets the server decide, which on many PLC-hosted servers means the whole folder in one response and a dropped connection. Default value is 1000.", Prompt = "1000", Order = 1)]
    [DefaultValue(Defaults.MaxReferencesPerBrowse)]
    [Range(0, 100000)]
    public int? MaxReferencesPerBrowse { get; set; }

    /// <summary>
    /// The lower bound is 1, unlike the page size above, so 0 fails validation here.
    /// </summary>
    [Display(GroupName = "Browsing", Name = "Concurrent Browses", Description = "Maximum number of topics browsed at the same time on the one session. Embedded servers often drop the connection when several Browse requests arrive together, so keep this at 1 unless the server is known to cope. Default value is 1.", Prompt = "1", Order = 2)]
    [DefaultValue(Defaults.ConcurrentBrowses)]
    [Range(1, 16)]
    public int? ConcurrentBrowses { get; set; }

    /// <summary>
    /// Inclusive bounds of 1000 to 600000 ms, i.e. one second to ten minutes per request.
    /// </summary>
    [Display(GroupName = "Browsing", Name = "Operation Timeout (ms)", Description = "Time, in milliseconds, to wait for the server to answer a single request (Browse, Read, CreateSubscription) before it is abandoned. Default value is 15000.", Prompt = "15000", Order = 3)]
    [DefaultValue(Defaults.OperationTimeout)]
    [Range(1000, 600000)]
    public int? OperationTimeout { get; set; }

    [Group("Transport", Order = 5, Label = "Transport")]

    [Display(GroupName = "Transport", Name = "Max Message Size (bytes)", Description = "Largest single message this client will accept from the server. A response bigger than this closes the secure channel. Raise it only when a server cannot page its responses. Default value is 2097152 (2 MB).", Prompt = "2097152", Order = 1)]
    [DefaultValue(Defaults.MaxMessageSize)]
    [Range(65536, 268435456)]
    public int? MaxMessageSize { get; set; }

    [Display(GroupName = "Transport", Name = "Max Array Length", Description = "Largest array (for example the list of references in one Browse response) this client will decode. Default value is 65535.", Prompt = "65535", Order = 2)]
    [DefaultValue(Defaults.MaxArrayLength)]
    [Range(1024, 16777215)]
    public int? MaxArrayLength { get; set; }

    /// <summary>
    /// Attribute arguments must be compile-time constants, so the defaults live here as const
    /// fields that the DefaultValue attributes above reference, and other code can read the same
    /// values instead of repeating the numbers.
    /// </summary>
    public static class Defaults
    {
        public const int MaxReferencesPerBrowse = 1000;

        public const int ConcurrentBrowses = 1;

        public const int OperationTimeout = 15000;

        /// <summary>
        /// 2 * 1024 * 1024 = 2097152 bytes, the figure the Max Message Size description gives.
        /// </summary>
        public const int MaxMessageSize = 2 * 1024 * 1024;

        public const int MaxArrayLength = 65535;
    }

    [Group("Subscriptions", Order = 6, Label = "Subscriptions")]

    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Description = "A list of subscriptions", Order = 1)]
    public List<Subscription>? Subscriptions { get; set; }

    /// <summary>
    /// One entry per subscription list item. Its GroupName values form their own sections inside
    /// the item and are separate from the outer settings groups.
    /// </summary>
    public sealed class Subscription
    {
        /// <summary>
        /// Starts as an empty list, so it is not null by default. For a non-string value, Required
        /// only rejects null, so an empty Topics list still passes validation.
        /// </summary>
        [Display(GroupName = "Topics", Name = "Topics", Description = "Topics are case-sensitive and composed of one or more levels, dot-delimited (\".\"). \"+\" represents a single-level wildcard (e.g. \"rooms.+.temperature\"). \"#\" represents a multi-level wildcard that can only be used as the last character in the topic, preceded by a forward slash (e.g. \"rooms.#\"). Avoid leading or trailing slashes. Avoid empty topics (e.g. \"rooms..temperature\")", Order = 1)][Required]
        public List<string> Topics { get; set; } = new();

        /// <summary>
        /// Nullable like the outer timings; no Range or DefaultValue is attached, so any int,
        /// including zero or a negative number, passes validation.
        /// </summary>
        [Display(GroupName = "Publishing", Name = "Interval (ms)", Description = "Publishing interval in milliseconds", Prompt = "1000", Order = 1)]
        public int? Interval { get; set; }

        /// <summary>
        /// The segment names given here are the keys that [Topic:name] placeholders in Fields refer
        /// to, so renaming a segment changes which placeholders resolve.
        /// </summary>
        [Display(GroupName = "Topics", Name = "Topic Definition", Description = "A dot-delimited string describing the semantic keys for each topic segment. Topic segments beyond those defined here will be ignored.", Prompt = "e.g. company.site.area.machine", Order = 2)]
        public string? TopicDefinition { get; set; }

        /// <summary>
        /// Kept as a raw string; nothing here checks that it is a valid regular expression, so a
        /// bad pattern only shows up where it is compiled.
        /// </summary>
        [Display(GroupName = "Filter", Name = "Exclusion Filter (Regex)", Description = "A tag filter is a case-sensitive regex string applied to the resultant tagname to exclude specific tags", Prompt = "e.g. Line 1|.*RPM$", Order = 2)]
        public string? Filter { get; set; }

        [Display(GroupName = "Fields", Name = "Fields", Description = "Metadata key value pairs applied to all tags in this subscription. Use constant values, or square bracket placeholders that represent segments in the Topic Definition (e.g. [Topic:site]).", Order = 3)]
        public Dictionary<string, string>? Fields { get; set; }

        [Display(GroupName = "Tagname Prefix", Name = "Tagname Prefix", Description = "A constant used to prefix the OPC UA node name when naming a tag. If left empty, the OPC UA node name is used as the tagname. This prefix is applied after the exclusion filter.", Order = 4)]
        public string? TagnamePrefix { get; set; }

        /// <summary>
        /// Nullable list with no Required attribute, so null, an empty list and a list of entries
        /// are all accepted.
        /// </summary>
        [Display(GroupName = "Tagname", Name = "Ignore Parts", Description = "A list of plain text strings to remove from the tag name. Each entry is matched literally and replaced with an empty string, then any leading or trailing dots are trimmed. Applied before the Tagname Prefix. Example: add \"DeviceSet.CODESYS Control Win V3 x64.Resources.Application.\" to strip that prefix from every tag name.", Order = 5)]
        public List<string>? IgnoreParts { get; set; }
    }
}

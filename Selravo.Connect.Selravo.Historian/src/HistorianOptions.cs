using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using Selravo.Connect.Abstractions;
using Selravo.Core.Auth;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// One HistorianOptions instance per connection instance, bound from that instance's
/// configuration section.
///
/// The section shape stays flat (Host/Port/ClientName/….). The GroupAttribute headers carry the
/// Connection/Authentication/Datasets grouping for the instance editor.
/// </summary>
public sealed class HistorianOptions : IConnectorSettings
{
    /// <summary>Hostname or IP address of the Selravo Historian to read from.</summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Host", Order = 1,
        Prompt = "e.g. historian01.plant.local",
        Description = "Hostname or IP address of the Selravo Historian to read from.")]
    [Required]
    public string Host { get; set; } = "";

    /// <summary>TCP port the Historian listens on. 4512 is its HTTPS listener, 4511 plain HTTP.</summary>
    [System.ComponentModel.DefaultValue(4512)]
    [Display(GroupName = "Connection", Name = "Port", Order = 2,
        Prompt = "e.g. 4512",
        Description = "TCP port the Historian listens on. 4512 is its HTTPS listener, 4511 plain HTTP.")]
    public uint Port { get; set; } = 4512;

    /// <summary>
    /// Switches the connection to the Historian between TLS and plain text.
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    [Display(GroupName = "Connection", Name = "Use TLS", Order = 3,
        Description = "Connect to the Historian over a TLS-secured channel. Switch off only together with Port 4511.")]
    public bool UseTls { get; set; } = true;

    /// <summary>
    /// Client identifier this connector presents to the Historian (shown in its connection list).
    /// </summary>
    [Display(GroupName = "Connection", Name = "Client name", Order = 4,
        Description = "Client identifier this connector presents to the Historian (shown in its connection list).")]
    [System.ComponentModel.DefaultValue("Selravo.Connect.Historian")]
    public string ClientName { get; set; } = "Selravo.Connect.Historian";

    /// <summary>Whether the connector sends a token to the Historian, and whose.</summary>
    [Group("Authentication", Order = 1, Label = "Authentication")]
    [Display(GroupName = "Authentication", Name = "Authentication", Order = 1,
        Description = "Whether the connector sends a token to the Historian, and whose.")]
    public HistorianAuthOptions Auth { get; set; } = new();

    /// <summary>
    /// Published datasets keyed by operator-chosen topic name. Each becomes a binding path
    /// '{InstanceId}/{Topic}' plus a per-tag template for its dataset. Slashes in the key
    /// preserve a hierarchical look.
    /// </summary>
    [Group("Datasets", Order = 2, Label = "Datasets")]
    [Display(GroupName = "Datasets", Name = "Datasets", Order = 1,
        Description = "Published datasets keyed by operator-chosen topic name. Each becomes a binding path '{InstanceId}/{Topic}' plus a per-tag template for its dataset. Slashes in the key preserve a hierarchical look.")]
    public IReadOnlyDictionary<string, HistorianTopicOptions> Datasets { get; set; } = ReadOnlyDictionary<string, HistorianTopicOptions>.Empty;

    /// <summary>Lookback window applied to per-tag template reads that carry no explicit time bounds.
    /// Catalog paths are unaffected.</summary>
    [System.ComponentModel.DefaultValue(typeof(TimeSpan), "01:00:00")]
    [Display(GroupName = "Datasets", Name = "Default lookback", Order = 2,
        Description = "Lookback window applied to per-tag template reads that carry no explicit time bounds. Catalog paths are unaffected.")]
    public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);
}

/// <summary>
/// One published dataset. <see cref="Dataset"/> selects the Historian dataset to
/// read from; <see cref="Filter"/> is the per-deployment tag-selection expression
/// (Historian contains-search dialect, passed through verbatim). The published key (topic)
/// is a separate concern: it lives in the parent dictionary and is shared by the
/// browse catalog and the per-dataset template path.
/// </summary>
public sealed class HistorianTopicOptions
{
    /// <summary>Historian dataset (logical group) this topic reads from. Also the dataset
    /// segment of the topic's per-tag template path.</summary>
    [Display(Name = "Dataset", Order = 1,
        Prompt = "e.g. The Juice Factory",
        Description = "Historian dataset (logical group) this topic reads from. Also the dataset segment of the topic's per-tag template path.")]
    [Required]
    public string Dataset { get; set; } = string.Empty;

    /// <summary>
    /// Historian-native contains-search applied to tag selection for this topic.
    /// Passed through verbatim (the Historian owns the dialect).
    /// </summary>
    [Display(Name = "Filter", Order = 2,
        Prompt = "e.g. uom[1]:\"°F\" Fields[\"Instrument Code\"]:\"TT\"",
        Description = "Historian-native contains-search applied to tag selection for this topic. Passed through verbatim (the Historian owns the dialect).")]
    public string Filter { get; set; } = string.Empty;
}

/// <summary>
/// Sign-in settings for one instance; the Credentials and IdP fields are shown only when Mode is
/// Custom.
/// </summary>
public sealed class HistorianAuthOptions
{
    /// <summary>
    /// Whether the component you are connecting to requires sign-in, and which identity
    /// to use. This is not a low-level TLS setting.
    /// </summary>
    [Display(Name = "Authentication", Order = 1,
        Description = "Whether the component you are connecting to requires sign-in, and which identity to use. None: it does not require sign-in and nothing is sent. This host: it requires sign-in and this host's own identity from settings.config is used. Custom client: it requires sign-in and the client and identity provider below are used.")]
    [AlwaysEnabled]
    [Required]
    [DefaultValue(ConnectionAuthMode.Host)]
    public ConnectionAuthMode Mode { get; set; }

    /// <summary>Pulse OAuth client_id.</summary>
    [Display(GroupName = "Credentials", Name = "Client ID", Order = 2,
        Description = "Pulse OAuth client_id.")]
    [DisplayWhen(nameof(Mode), Condition.EqualTo, "Custom")]
    [Group("Credentials", Label = "Credentials", Order = 1)]
    public string? ClientId { get; set; }

    /// <summary>Pulse OAuth client_secret. Leave blank to keep the stored secret.</summary>
    [Display(GroupName = "Credentials", Name = "Client Secret", Order = 3,
        Description = "Pulse OAuth client_secret. Leave blank to keep the stored secret.")]
    [DisplayWhen(nameof(Mode), Condition.EqualTo, "Custom")]
    [Group("Credentials", Label = "Credentials", Order = 1)]
    [DataType(DataType.Password)]
    public string? ClientSecret { get; set; }

    /// <summary>The Pulse that issues tokens for the client above.</summary>
    [Display(Name = "Identity Provider", Order = 4,
        Description = "The Pulse that issues tokens for the client above.")]
    [DisplayWhen(nameof(Mode), Condition.EqualTo, "Custom")]
    public HistorianIdPOptions IdP { get; set; } = new();
}

/// <summary>
/// Where a Custom client gets its tokens; Port and UseTls are nullable, so an unset value can be
/// told apart from an explicit one.
/// </summary>
public sealed class HistorianIdPOptions
{
    /// <summary>Hostname or IP address of the Selravo Pulse server.</summary>
    [Display(Name = "Pulse Host", Order = 1,
        Description = "Hostname or IP address of the Selravo Pulse server.")]
    public string Host { get; set; } = "";

    /// <summary>TCP port the Selravo Pulse server listens on.</summary>
    [Display(Name = "Pulse Port", Order = 2,
        Description = "TCP port the Selravo Pulse server listens on.")]
    [PropertyFieldType(PropertyFieldType.Number), Range(1, 65535)]
    public uint? Port { get; set; }

    /// <summary>
    /// Connect to Pulse over a TLS-secured channel.
    /// </summary>
    [Display(Name = "Use TLS", Order = 3,
        Description = "Connect to Pulse over a TLS-secured channel.")]
    [System.ComponentModel.DefaultValue(true)]
    public bool? UseTls { get; set; } = true;
}

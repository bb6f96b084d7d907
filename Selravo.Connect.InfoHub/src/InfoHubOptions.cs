using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Connect.Abstractions;
using Selravo.Connect.InfoHub.Client;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.InfoHub;

/// <summary>
/// Connection, catalog-shaping, and request-behaviour settings for the InfoHub connector, bound
/// from the host's connector settings section.
///
/// Connection-type connector convention: the connection settings (<see cref="Host"/>, <see cref="Port"/>
/// and <see cref="UseTls"/>) are declared here once and are NOT restated on the instance options.
/// </summary>
public sealed class InfoHubOptions : IConnectorSettings
{
    /// <summary>
    /// The InfoHub server's hostname (or IP address). Initialized to empty rather than left
    /// nullable so the base-address construction is always handed a value.
    /// </summary>
    [Group(ConnectionGroup, Order = 0, Label = "Connection")]
    [Display(GroupName = ConnectionGroup, Name = "Host", Order = 1,
        Description = "Hostname or IP address of the InfoHub server.", Prompt = "e.g. infohub.example.com")]
    [Required]
    public string Host { get; set; } = "";

    /// <summary>The TCP port InfoHub's web API listens on; defaults to 443 (HTTPS).</summary>
    [Display(GroupName = ConnectionGroup, Name = "Port", Order = 2,
        Description = "TCP port InfoHub's web API listens on.")]
    [Range(1, 65535)]
    [DefaultValue(443)]
    public int Port { get; set; } = 443;

    /// <summary>
    /// Whether to connect over HTTPS or plain HTTP; defaults to <see langword="true"/> (TLS). Plain
    /// HTTP is intended for development against a local InfoHub instance.
    /// </summary>
    [Display(GroupName = ConnectionGroup, Name = "Use TLS", Order = 3,
        Description = "Connect over HTTPS (recommended) rather than plain HTTP.")]
    [DefaultValue(true)]
    public bool UseTls { get; set; } = true;

    /// <summary>
    /// The pre-provisioned InfoHub ServerKey JWT, obtained out-of-band by an InfoHub administrator.
    /// Sent as-is as an <c>Authorization: Bearer</c> credential on every request — this connector
    /// never mints, refreshes, or exchanges it. A Password-type connection setting, so it is
    /// surfaced masked in the editor; edits may leave it blank to keep the stored secret.
    /// </summary>
    [Display(GroupName = ConnectionGroup, Name = "ServerKey token", Order = 4,
        Description = "Pre-provisioned InfoHub ServerKey JWT, obtained out-of-band by an InfoHub administrator. "
            + "Attached as-is as an Authorization: Bearer credential on every request; the connector never mints, "
            + "refreshes, or exchanges this token. Leave blank to keep the stored secret.")]
    [PropertyFieldType(PropertyFieldType.Password)]
    [DataType(DataType.Password)]
    [Required]
    public string ServerKeyToken { get; set; } = null!;

    /// <summary>
    /// The base address for InfoHub's web API, formed from <see cref="Host"/>, <see cref="Port"/>
    /// and <see cref="UseTls"/>.
    /// </summary>
    public Uri BuildBaseAddress() => new(BaseAddressText);

    /// <summary>
    /// The base address text, formed from <see cref="Host"/>, <see cref="Port"/> and
    /// <see cref="UseTls"/> ("{scheme}://{Host}:{Port}"). Naturally invalid when
    /// <see cref="Host"/> is blank, which <see cref="BaseAddressRefusal"/> reports.
    /// </summary>
    internal string BaseAddressText => $"{(UseTls ? "https" : "http")}://{Host}:{Port}";

    /// <summary>
    /// A plain-text reason the base address could not be formed from <see cref="Host"/> and
    /// <see cref="Port"/>, or null when it can.
    /// </summary>
    internal string? BaseAddressRefusal()
        => Uri.TryCreate(BaseAddressText, UriKind.Absolute, out _) && !string.IsNullOrWhiteSpace(Host)
            ? null
            : $"The InfoHub address '{BaseAddressText}' is not valid. Check the host and port.";

    /// <summary>
    /// The named InfoHub references this connector exposes. Each reference is an operator-chosen
    /// name mapping to a single InfoHub node — a Folder (<see cref="InfoHubEntityKind.Folder"/>),
    /// Metric (<see cref="InfoHubEntityKind.Metric"/>), or EventScheme (<see cref="InfoHubEntityKind.Event"/>) —
    /// by its stable id. Each resolves to its own catalog path listing the Tags and Measures
    /// rooted at that node, plus path families reading that node's history, Measure periods and
    /// events. The name becomes part of the catalog path (<c>{InstanceId}/{ReferenceName}</c>),
    /// so it must be unique per instance and stable: renaming a reference orphans catalogs the
    /// host already recorded under the old name and breaks references to the path.
    /// </summary>
    [Group(ReferencesGroup, Order = 1, Label = "References")]
    [Display(GroupName = ReferencesGroup, Name = "References", Order = 1,
        Description = "Operator-defined references keyed by operator-chosen name. Each resolves to a catalog path "
            + "listing the Tags and Measures rooted at the referenced Folder/Metric/EventScheme, plus paths "
            + "reading their history, Measure periods and events.")]
    public IReadOnlyDictionary<string, InfoHubReferenceOptions> References { get; set; }
        = ReadOnlyDictionary<string, InfoHubReferenceOptions>.Empty;

    /// <summary>History window applied to a per-Tag range read whose pushdown carries no explicit Timestamp bound.</summary>
    [Group(BehaviourGroup, Order = 2, Label = "Behaviour")]
    [Display(GroupName = BehaviourGroup, Name = "Default lookback", Order = 1,
        Description = "History window applied to a per-Tag range read whose pushdown carries no explicit Timestamp bound.")]
    [Range(typeof(TimeSpan), "00:00:01", "365.00:00:00", ErrorMessage = "Default lookback must be positive (at most 365 days).")]
    [DefaultValue(typeof(TimeSpan), "01:00:00")]
    public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);

    /// <summary>How often a live subscription polls for newly recorded Tag values.</summary>
    [Display(GroupName = BehaviourGroup, Name = "Poll interval", Order = 2,
        Description = "How often a live subscription polls for newly recorded Tag values.")]
    [Range(typeof(TimeSpan), "00:00:01", "01:00:00", ErrorMessage = "Poll interval must be positive (at most 1 hour).")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How far behind wall-clock a live subscription's watermark trails (asOf = now − SafetyLag). Defaults to twice the poll interval when unset.</summary>
    [Display(GroupName = BehaviourGroup, Name = "Safety lag", Order = 3,
        Description = "How far behind wall-clock a live subscription's watermark trails (asOf = now − SafetyLag). "
            + "Defaults to twice the poll interval when unset.")]
    public TimeSpan? SafetyLag { get; set; }

    /// <summary>How often a live subscription on a Measure or event path re-reads recent periods.</summary>
    [Display(GroupName = BehaviourGroup, Name = "Period poll interval", Order = 4,
        Description = "How often a live subscription on a Measure or event path re-reads recent periods.")]
    [Range(typeof(TimeSpan), "00:00:01", "01:00:00", ErrorMessage = "Period poll interval must be positive (at most 1 hour).")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan PeriodPollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How far back a live Measure or event subscription watches for new or revised periods.</summary>
    [Display(GroupName = BehaviourGroup, Name = "Period revision window", Order = 5,
        Description = "How far back a live Measure or event subscription watches for new or revised periods.")]
    [Range(typeof(TimeSpan), "00:01:00", "31.00:00:00", ErrorMessage = "Period revision window must be between 1 minute and 31 days.")]
    [DefaultValue(typeof(TimeSpan), "1.00:00:00")]
    public TimeSpan PeriodRevisionWindow { get; set; } = TimeSpan.FromDays(1);

    /// <summary>
    /// These constants tie the Group and Display attributes together. Each group's name must match
    /// between the two for a property to land in the right editor group.
    /// </summary>
    private const string ConnectionGroup = "Connection";
    private const string ReferencesGroup = "References";
    private const string BehaviourGroup = "Behaviour";
}

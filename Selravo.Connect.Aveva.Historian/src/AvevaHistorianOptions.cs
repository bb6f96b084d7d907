using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Connect.Abstractions;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// User-facing configuration for the AVEVA Historian connector, bound from
/// <c>Connect:Controllers:{name}</c>. The connection is SQL-Server only: the Historian Runtime
/// database is exposed to both Home systems and Enterprise/WW-aware clients as self-describing
/// SQL tables (<c>Tag</c>/<c>History</c>/<c>Live</c>), so there is no OPC/DA or native transport
/// to select here. Authentication is SQL Server username/password only.
/// </summary>
public sealed class AvevaHistorianOptions : IConnectorSettings
{
    #region Connection

    /// <summary>
    /// SQL Server hosting the AVEVA Historian Runtime database - a hostname or IP address, with
    /// an optional port (<c>History2022,1433</c>). Part of the stable binding-path identity.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(Name = "Server", Order = 1, GroupName = "Connection",
        Description = "SQL Server address hosting the AVEVA Historian Runtime database.",
        Prompt = "e.g. historian.plant.local")]
    [Required]
    public string Server { get; set; } = string.Empty;

    /// <summary>
    /// The Historian Runtime database name. Defaults to <c>Runtime</c>, the standard AVEVA
    /// install name. Part of the stable binding-path identity.
    /// </summary>
    [Display(Name = "Database", Order = 2, GroupName = "Connection",
        Description = "AVEVA Historian database name. Defaults to Runtime, the standard AVEVA install name.")]
    [Required]
    [DefaultValue("Runtime")]
    public string Database { get; set; } = "Runtime";

    /// <summary>
    /// SQL Server login username. SQL Server authentication only - Integrated Security is
    /// intentionally not supported by this connector.
    /// </summary>
    [Display(Name = "Username", Order = 3, GroupName = "Connection",
        Description = "SQL Server login username. Authentication is SQL Server auth only.")]
    [Required]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// SQL Server login password. Masked in the generated settings UI, and the editor's
    /// blank-keep convention protects the stored value: submitting it blank against a bound
    /// instance carries the configured password over rather than wiping it (P7.1.6).
    /// </summary>
    [Display(Name = "Password", Order = 4, GroupName = "Connection",
        Description = "SQL Server login password. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    [PropertyFieldType(PropertyFieldType.Password)]
    public string Password { get; set; } = string.Empty;

    /// <summary>Encrypt the connection to SQL Server. Defaults to <c>true</c>.</summary>
    [Display(Name = "Encrypt", Order = 5, GroupName = "Connection",
        Description = "Encrypt the connection to SQL Server.")]
    [DefaultValue(true)]
    public bool Encrypt { get; set; } = true;

    /// <summary>
    /// Skip validating the SQL Server certificate against a trusted authority - needed for
    /// self-signed or internal-CA certificates on a hardened historian. Defaults to
    /// <c>false</c>.
    /// </summary>
    [Display(Name = "Trust server certificate", Order = 6, GroupName = "Connection",
        Description = "Skip validating the SQL Server TLS certificate against a trusted authority (for self-signed/internal certificates).")]
    [DefaultValue(false)]
    public bool TrustServerCertificate { get; set; }

    #endregion

    #region Behaviour

    /// <summary>
    /// History window a range read falls back to when its pushdown gives no explicit lower
    /// bound (the delta start is unset, so the read is floored at
    /// <c>now - DefaultLookback</c> rather than scanning the entire history). Must be
    /// positive.
    /// </summary>
    [Group("Behaviour", Order = 1, Label = "Behaviour")]
    [Display(Name = "Default lookback", Order = 1, GroupName = "Behaviour",
        Description = "History window for a range read with no explicit time bound in its pushdown.")]
    [DefaultValue(typeof(TimeSpan), "01:00:00")]
    [Range(typeof(TimeSpan), "00:00:01", "365.00:00:00",
        ErrorMessage = "Default lookback must be positive (at most 365 days).")]
    public TimeSpan DefaultLookback { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// How often a live subscription polls History for newly recorded values. Must be
    /// positive.
    /// </summary>
    [Display(Name = "Poll interval", Order = 2, GroupName = "Behaviour",
        Description = "How often a live subscription polls History for newly recorded values.")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    [Range(typeof(TimeSpan), "00:00:01", "01:00:00",
        ErrorMessage = "Poll interval must be positive (at most 1 hour).")]
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How far behind wall-clock a live subscription's watermark trails -
    /// <c>asOf = now - SafetyLag</c>. Defaults to twice <see cref="PollInterval"/> when
    /// unset, so a History row is only read once it is at least that far in the past -
    /// clear of in-flight inserts that could still allocate an earlier timestamp.
    /// </summary>
    [Display(Name = "Safety lag", Order = 3, GroupName = "Behaviour",
        Description = "How far behind wall-clock a live subscription's watermark trails (asOf = now − SafetyLag). Defaults to twice the poll interval when unset.")]
    public TimeSpan? SafetyLag { get; set; }

    #endregion

    #region Topics

    /// <summary>
    /// Published topics keyed by the operator-chosen topic name. Each becomes a catalog
    /// binding path <c>'{instanceId}/{name}'</c> and a per-tag template for its tag-name
    /// filter (the editor tags-list path, D-14.2-1 - a per-topic tag STRING feeding the
    /// single connector-controlled <c>@tagFilter</c>).
    /// </summary>
    [Group("Topics", Order = 2, Label = "Topics")]
    [Display(Name = "Topics", Order = 1, GroupName = "Topics",
        Description = "Published topics keyed by operator-chosen name. Each becomes a catalog binding path '{InstanceId}/{Topic}' plus a per-tag template for its tag-name filter.")]
    public IReadOnlyDictionary<string, AvevaTopicOptions> Topics { get; set; } = ReadOnlyDictionary<string, AvevaTopicOptions>.Empty;

    #endregion
}

/// <summary>
/// User-facing settings for one AVEVA Historian topic (P7.1.8 D-C2) - ONE field, the SQL
/// LIKE-style tag-name filter this topic browses. The single connector-controlled catalog
/// query bounds the ENTIRE result to <c>cap+1</c> rows with a single SQL <c>@tagFilter</c>
/// value, so the per-topic tag STRING (this field) is appended into that bounded argument -
/// never spliced into the SQL text - keeping the existing bounded read path.
/// </summary>
public sealed class AvevaTopicOptions
{
    /// <summary>
    /// SQL LIKE-style tag-name filter, e.g. <c>'PlantA.Temps.%'</c>. Appended into the
    /// single, bounded <c>@tagFilter</c> argument of the connector's catalog browse query.
    /// </summary>
    [Required]
    [Display(Name = "Tag filter", Order = 1,
        Description = "SQL LIKE-style tag-name filter this topic browses (e.g. 'PlantA.Temps.%').",
        Prompt = "e.g. PlantA.Temps.%")]
    public string TagFilter { get; set; } = string.Empty;
}

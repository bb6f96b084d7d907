/*
 * Defines the settings model for a SQL connector instance, which SqlConnectorPluginModule binds
 * from the plugin's configuration section before building the connector. The Group and Display
 * attributes arrange the properties into three UI sections (connection, subscription defaults and
 * queries). Instance-wide values sit on the root class. Each entry in Queries carries its own SQL,
 * the placeholder type tags and an optional subscription override. Per-topic subscription fields
 * are nullable so that an unset value can be told apart from a value that was set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Connect.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Initializers give an unconfigured instance a 30-second command timeout, a non-null subscription
/// defaults object and an empty query map, so callers need not null-check these properties.
/// </summary>
public class SqlConnectorOptions : IConnectorSettings
{
    /// <summary>
    /// When validation runs, [Required] rejects the empty-string default, so a connection string
    /// must be supplied or kept from storage. DataType.Password marks the field for masked entry.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(
        GroupName = "Connection",
        Name = "Connection string",
        Order = 1,
        Prompt = "e.g. Server=sql01;Database=Plant;Trusted_Connection=True;",
        Description = "ADO.NET connection string for the database this connector reads from. Leave blank to keep the stored secret.")]
    [Required]
    [DataType(DataType.Password)]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// DefaultValue only describes the default and does not assign it, so it must be kept in step
    /// with the initializer.
    /// </summary>
    [Display(
        GroupName = "Connection",
        Name = "Command timeout",
        Order = 2,
        Description = "Per-command timeout applied to every query this connector runs.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);

    [Group("Subscriptions", Order = 1, Label = "Subscription defaults")]
    [Display(
        GroupName = "Subscriptions",
        Name = "Subscription defaults",
        Order = 1,
        Description = "Instance-level defaults for live polling. Per-query overrides take precedence.")]
    public SqlSubscriptionDefaults Subscription { get; set; } = new();

    /// <summary>
    /// Each key is compiled by TopicTemplate.Compile. Literal text must match the topic path
    /// exactly, and every [Name] placeholder needs a matching Parameters entry.
    /// </summary>
    [Group("Queries", Order = 2, Label = "Queries")]
    [Display(
        GroupName = "Queries",
        Name = "Queries",
        Order = 1,
        Description = "User-defined queries keyed by topic. Each becomes a binding path '{InstanceId}/{Topic}'; a placeholder like '[CustomerId]' in the key makes it a template.")]
    public IReadOnlyDictionary<string, SqlQueryOptions> Queries { get; set; } = ReadOnlyDictionary<string, SqlQueryOptions>.Empty;
}

public sealed class SqlQueryOptions
{
    [Display(Name = "SQL", Order = 1,
        Prompt = "e.g. SELECT * FROM Customers",
        Description = "The SELECT statement executed for this topic. Pushdown (time/row filters) is wrapped around it when available.")]
    [DataType(DataType.MultilineText)]
    [Required]
    public string Sql { get; set; } = string.Empty;

    /// <summary>
    /// TopicTemplate.Compile stores this flag. SqlQueryComposer passes a recompile flag to the
    /// dialect's QueryHint and appends nothing when the hint is null.
    /// </summary>
    [Display(Name = "Recompile on pushdown", Order = 2,
        Description = "Append the dialect's recompile hint (SQL Server: OPTION (RECOMPILE)) to the rewritten query. Ignored by dialects with no equivalent.")]
    [DefaultValue(false)]
    public bool RecompileOnPushdown { get; set; }

    /// <summary>
    /// Keys are matched ordinally against placeholder names. An unknown tag, or a key with no
    /// placeholder in the topic key, makes Compile throw ArgumentException. For example,
    /// "Customers/[CustomerId]" needs { "CustomerId": "int" }.
    /// </summary>
    [Display(Name = "Parameters", Order = 3,
        Description = "Type tags for placeholders in the topic key (e.g. CustomerId → int). Allowed: int, long, guid, bool, string, path (rest of the path, last placeholder only).")]
    public IReadOnlyDictionary<string, string> Parameters { get; set; } = ReadOnlyDictionary<string, string>.Empty;

    /// <summary>
    /// Null means the topic has no per-topic override.
    /// </summary>
    [Display(Name = "Subscription", Order = 4,
        Description = "Optional per-topic live-subscription override. A watermark column selects efficient watermark mode; otherwise re-snapshot mode.")]
    public SqlSubscriptionOptions? Subscription { get; set; }
}

public sealed class SqlSubscriptionDefaults
{
    [Display(Name = "Poll interval", Order = 1,
        Description = "How often a subscribed query is re-polled. Default 5 seconds.")]
    [DefaultValue(typeof(TimeSpan), "00:00:05")]
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Nullable with no initializer, so it stays null unless configured.
    /// </summary>
    [Display(Name = "Allowed latency", Order = 2,
        Description = "Tolerance for late-arriving events relative to each poll's watermark. When empty, defaults to 2 × poll interval.")]
    public TimeSpan? AllowedLatency { get; set; }
}

public sealed class SqlSubscriptionOptions
{
    [Display(Name = "Poll interval", Order = 1,
        Description = "Per-topic poll cadence override. When empty, the instance-level default applies.")]
    public TimeSpan? PollInterval { get; set; }

    /// <summary>
    /// Null or absent leaves the value unset.
    /// </summary>
    [Display(Name = "Watermark column", Order = 2,
        Prompt = "e.g. ModifiedAt",
        Description = "A monotonic column on the query projection (e.g. ModifiedAt). Presence selects watermark mode; absence selects re-snapshot mode.")]
    public string? WatermarkColumn { get; set; }

    [Display(Name = "Allowed latency", Order = 3,
        Description = "Per-topic override for late-arrival tolerance. Resolution: per-topic → instance default → 2 × poll interval.")]
    public TimeSpan? AllowedLatency { get; set; }

    /// <summary>
    /// Defaults to false, so topics subscribe unless this is switched on.
    /// </summary>
    [Display(Name = "Disable subscriptions", Order = 4,
        Description = "When on, this topic never subscribes (pull-only via GetRange). Use for queries whose result changes every poll regardless of source mutations.")]
    [DefaultValue(false)]
    public bool NotSupported { get; set; }
}

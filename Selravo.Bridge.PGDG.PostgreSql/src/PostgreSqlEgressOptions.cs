using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.PGDG.PostgreSql;

/// <summary>Settings for the PostgreSQL egress bridge plugin instance.</summary>
public sealed class PostgreSqlEgressOptions : IBridgeSettings
{
    /// <summary>
    /// Npgsql connection string: scheme-less key-value pairs. A secret
    /// (<see cref="DataType.Password"/> entry); stored in plain text in the
    /// configuration. Submitted blank on a save, the stored value is preserved
    /// rather than cleared.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Connection string", Order = 1,
        Description = "Npgsql connection string. Stored in plain text in the configuration. Leave blank to keep the stored secret.",
        Prompt = "e.g. Host=localhost;Port=5432;Database=selravo;Username=bridge;Password=…")]
    [DataType(DataType.Password)]
    [Required]
    [Group("Connection", Order = 0, Label = "Connection")]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Per-command timeout, as a duration string such as <c>00:00:30</c>.
    /// This covers staging the source plus executing the user's SQL.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Command timeout", Order = 2,
        Description = "Per-command timeout. Covers the whole batch, including staging the source.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The Atlas value-hub subscriptions this instance writes, keyed by an
    /// operator-chosen name. Each carries the SQL run against its batch, which
    /// is staged and exposed to the user's SQL as <c>{{source}}</c>.
    /// <para>
    /// Defaults to empty rather than <see langword="null"/>.
    /// </para>
    /// </summary>
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1,
        Description = "Atlas value-hub subscriptions this instance writes, keyed by a name of your choice. Each carries the SQL run against its batch.")]
    [Group("Subscriptions", Order = 1, Label = "Subscriptions")]
    public IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions { get; set; }
        = ReadOnlyDictionary<string, SqlEgressSubscriptionOptions>.Empty;
}

/*
 * Holds the settings that one MySQL egress instance is bound from: a connection string, a
 * per-command timeout and a set of named subscriptions. The plugin module binds this type when it
 * tests the connection, when it creates the instance, and again when the instance reloads its
 * connection and subscriptions. The UI annotations sort the fields into a Connection group and a
 * Subscriptions group.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Oracle.MySql;

/// <summary>Instance-level settings for the MySQL egress module.</summary>
public sealed class MySqlEgressOptions : IBridgeSettings
{
    /// <summary>
    /// Binding accepts any non-empty string, but the dialect throws when it creates a connection if
    /// AllowLoadLocalInfile is not true.
    /// </summary>
    [Group(
        "Connection",
        Order = 0,
        Label = "Connection")]
    [Required]
    [DataType(DataType.Password)]
    [Display(
        GroupName = "Connection",
        Name = "Connection string",
        Order = 1,
        Description = "MySqlConnector connection string. MUST include " +
            "AllowLoadLocalInfile=true - the batch source is staged with " +
            "LOAD DATA LOCAL INFILE, and the server needs local_infile=ON " +
            "to match. Stored in plain text. Leave blank to keep the " +
            "stored secret.",
        Prompt = "e.g. Server=localhost;Port=3306;Database=selravo;Uid=bridge;Pwd=…;" +
            "AllowLoadLocalInfile=true")]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Paired with the connection string in SqlEgressConnection and in the probe, and it defaults
    /// to 30 seconds.
    /// </summary>
    [Display(
        GroupName = "Connection",
        Name = "Command timeout",
        Order = 2,
        Description = "Per-command timeout. Covers the whole batch, including staging the source.")]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Defaults to an empty read-only dictionary, so an instance with no subscriptions gets an
    /// empty map rather than null.
    /// </summary>
    [Group(
        "Subscriptions",
        Order = 1,
        Label = "Subscriptions")]
    [Display(
        GroupName = "Subscriptions",
        Name = "Subscriptions",
        Order = 1,
        Description = "Atlas value-hub subscriptions this instance writes, keyed by a " +
            "name of your choice. Each carries the SQL run against its batch.")]
    public IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions { get; set; } =
        ReadOnlyDictionary<string, SqlEgressSubscriptionOptions>.Empty;
}

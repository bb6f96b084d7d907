/*
 * Holds the settings bound from the plugin's configuration section: the connection string, the
 * per-command timeout and the named subscriptions. The attributes set the grouping, labels, order
 * and defaults shown in the settings UI, and mark the connection string as required.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Microsoft.SqlServer;

/// <summary>Settings for the Microsoft SQL Server bridge plugin instance.</summary>
/// <remarks>
/// <see cref="ConnectionString"/>, <see cref="CommandTimeout"/>, and <see cref="Subscriptions"/>
/// are re-bound on reload.
/// </remarks>
public sealed class SqlServerEgressOptions : IBridgeSettings
{
    /// <summary>
    /// The empty default fails the Required check if no value is bound. DataType.Password marks it
    /// as a secret field for the UI.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Connection string",
        Description = "Microsoft.Data.SqlClient connection string. Stored in plain text in the " +
                      "configuration. Leave blank to keep the stored secret.",
        Prompt = "e.g. Server=localhost;Database=SelravoEgress;Trusted_Connection=True;TrustServerCertificate=True;",
        Order = 1)]
    [Required, DataType(DataType.Password)]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// The attribute and the initializer both give 30 seconds, so the bound default and the default
    /// shown in the UI agree.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Command timeout",
        Description = "Per-command timeout. Covers the whole batch, including staging the source.",
        Order = 2)]
    [DefaultValue(typeof(TimeSpan), "00:00:30")]
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The Ordinal comparer makes keys case-sensitive, so "Orders" and "orders" are separate
    /// subscriptions. The default is an empty read-only map, so the instance writes nothing unless
    /// subscriptions are configured.
    /// </summary>
    [Group("Subscriptions", Order = 1, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions",
        Description = "Atlas value-hub subscriptions this instance writes, keyed by a name of your " +
                      "choice. Each carries the SQL run against its batch.",
        Order = 1)]
    public IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions { get; set; } =
        new Dictionary<string, SqlEgressSubscriptionOptions>(StringComparer.Ordinal).AsReadOnly();
}

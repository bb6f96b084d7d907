using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Microsoft.SqlServer;

/// <summary>Built-in Microsoft SQL Server bridge plugin. Binds the settings once on create and
/// hands the instance a reload callback that re-binds from the nested <see cref="IConfiguration"/>
/// section. Commands flow through <see cref="SqlEgressInstance"/> like any other surface.</summary>
public sealed class SqlEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    /// <inheritdoc />
    public string TypeName => "Microsoft.SqlServer";

    /// <inheritdoc />
    public string DisplayName => "SQL Server";

    /// <inheritdoc />
    public string Description =>
        "Egress Atlas values to a Microsoft SQL Server database. Operator-authored SQL reads each batch through {{source}}; injection-safe by construction.";

    /// <inheritdoc />
    public string Category => "Database";

    /// <inheritdoc />
    public Type SubscriptionType => typeof(SqlEgressSubscriptionOptions);

    // ---------------------------------------------------------------------
    // ITestablePlugin — static probe against the bound settings.
    // ---------------------------------------------------------------------

    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(
            () => Bind(context),
            static (opts, ct) => ProbeAsync(opts, ct),
            cancellationToken);

    /// <summary>
    /// Binds the nested settings section afresh on every call, so a test probe sees the current
    /// values rather than those captured at create time.
    /// </summary>
    private static SqlServerEgressOptions Bind(IBridgePluginContext context) =>
        PluginSettings.BindSettings<SqlServerEgressOptions>(context.Section);

    /// <summary>
    /// Every connection step, server description and failure category comes from SqlEgressProbe
    /// with a fresh dialect; this method only forwards the bound connection string and timeout.
    /// </summary>
    private static async Task<PluginTestResult> ProbeAsync(SqlServerEgressOptions opts, CancellationToken ct)
    {
        // The stopwatch is started but never read; the elapsed time reported comes from the probe
        // itself.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        return await SqlEgressProbe.TestAsync(
            new SqlServerEgressDialect(),
            opts.ConnectionString,
            opts.CommandTimeout,
            ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------------
    // Create — bind once; the reload seam re-binds from the nested IConfiguration.
    // ---------------------------------------------------------------------

    public IBridgePlugin Create(IBridgePluginContext context) {
        // One bind feeds both the initial connection and the initial subscriptions, so the two
        // always come from the same snapshot of settings.
        var initial = Bind(context);
        var logger  = context.LoggerFactory.CreateLogger<SqlEgressPluginModule>();
        return new SqlEgressInstance(
            context,
            new SqlServerEgressDialect(),
            new SqlEgressConnection(initial.ConnectionString, initial.CommandTimeout),
            initial.Subscriptions,
            static section => {
                // Runs on reload against whatever section the instance supplies; it is static, so
                // it captures nothing from this call and rebuilds the connection from scratch.
                var c = PluginSettings.BindSettings<SqlServerEgressOptions>(section);
                // The connection and the subscriptions are returned together so a reload swaps
                // both at once rather than pairing a new connection with old subscriptions.
                return (new SqlEgressConnection(c.ConnectionString, c.CommandTimeout), c.Subscriptions);
            },
            logger);
    }
}

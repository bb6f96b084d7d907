/*
 * Registers PostgreSQL as a bridge plugin type and plugs a PostgreSqlEgressDialect into the shared
 * SQL egress code. Both paths bind PostgreSqlEgressOptions from the instance's configuration
 * section. TestAsync probes the connection through SqlEgressProbe. Create builds a running
 * SqlEgressInstance and hands it Reload, which turns a later configuration section into a fresh
 * connection and subscription map.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.PGDG.PostgreSql;

/// <summary>
/// PostgreSQL egress bridge plugin module. One <see cref="SqlEgressInstance"/>
/// is created per configured plugin instance.
/// </summary>
public sealed class PostgreSqlEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    public string TypeName => "PGDG.PostgreSql";

    public string DisplayName => "PostgreSQL";

    public string Description =>
        "Egress Atlas values to a PostgreSQL (or TimescaleDB) database. Operator-authored SQL " +
        "reads each batch through {{source}}, staged with binary COPY; injection-safe by construction.";

    public string Category => "Database";

    public Type SubscriptionType => typeof(SqlEgressSubscriptionOptions);

    /// <summary>
    /// Binding is passed as a lambda instead of being done here, so it runs inside
    /// PluginProbe.BindAndRunAsync together with the probe.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(
            () => Bind(context),
            (opts, ct) => ProbeAsync(opts, ct),
            cancellationToken);

    private static PostgreSqlEgressOptions Bind(IBridgePluginContext context)
        => PluginSettings.BindSettings<PostgreSqlEgressOptions>(context.Section);

    private static async Task<PluginTestResult> ProbeAsync(PostgreSqlEgressOptions opts, CancellationToken cancellationToken)
    {
        // The probe uses the same dialect and the same connection string and timeout as a running
        // instance.
        return await SqlEgressProbe.TestAsync(new PostgreSqlEgressDialect(),
            opts.ConnectionString, opts.CommandTimeout, cancellationToken).ConfigureAwait(false);
    }

    public IBridgePlugin Create(IBridgePluginContext context)
    {
        PostgreSqlEgressOptions options = Bind(context);
        // The subscriptions come from the initial bind only; Reload supplies any later set.
        return new SqlEgressInstance(
            context,
            new PostgreSqlEgressDialect(),
            new SqlEgressConnection(options.ConnectionString, options.CommandTimeout),
            options.Subscriptions,
            Reload,
            context.LoggerFactory.CreateLogger<PostgreSqlEgressPluginModule>());
    }

    /// <summary>
    /// Rebinds the connection and subscriptions off a reloaded configuration
    /// section.
    /// </summary>
    private static (SqlEgressConnection Connection, IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions) Reload(IConfiguration section)
    {
        // This is the same binding as Bind, but it reads from a raw IConfiguration section rather
        // than from the plugin context.
        PostgreSqlEgressOptions options = PluginSettings.BindSettings<PostgreSqlEgressOptions>(section);
        return (new SqlEgressConnection(options.ConnectionString, options.CommandTimeout),
            options.Subscriptions);
    }
}

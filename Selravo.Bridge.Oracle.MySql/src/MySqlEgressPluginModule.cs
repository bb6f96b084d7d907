/*
 * Registers the MySQL egress as a plugin type and builds it from the context's settings section.
 * Testing and creation both bind MySqlEgressOptions and pair a new MySqlEgressDialect with shared
 * SQL egress code: the test goes through SqlEgressProbe, creation through SqlEgressInstance. The
 * instance also receives a reload function that re-binds a settings section, so it can pick up a
 * changed connection or changed subscriptions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Oracle.MySql;

/// <summary>
/// Plugin module registered under the type id <c>Oracle.MySql</c> for the
/// <b>MySQL</b> egress. Binds its options, builds the dialect-agnostic egress
/// instance via <see cref="SqlEgressInstance"/>.
/// </summary>
public sealed class MySqlEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    public string TypeName => "Oracle.MySql";
    public string DisplayName => "MySQL";
    public string Description =>
        "Egress Atlas values to a MySQL or MariaDB database. Operator-authored SQL reads " +
        "each batch through {{source}}, staged with a bulk load; injection-safe by construction.";
    public string Category => "Database";
    /// <summary>
    /// This matches the value type of the Subscriptions dictionary in MySqlEgressOptions.
    /// </summary>
    public Type SubscriptionType => typeof(SqlEgressSubscriptionOptions);

    /// <summary>
    /// Binding is passed to PluginProbe as a delegate rather than being run before the call.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(
            () => Bind(context),
            async (options, ct) =>
            {
                // Only the connection string and the timeout reach the probe, and the
                // subscriptions play no part in the test.
                return await SqlEgressProbe.TestAsync(
                    new MySqlEgressDialect(), options.ConnectionString, options.CommandTimeout, ct)
                    .ConfigureAwait(false);
            },
            cancellationToken);

    private static MySqlEgressOptions Bind(IBridgePluginContext context) =>
        PluginSettings.BindSettings<MySqlEgressOptions>(context.Section);

    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // These first-bound values seed the instance, and later values come from Reload.
        MySqlEgressOptions options = Bind(context);
        ILogger<MySqlEgressPluginModule> logger = context.LoggerFactory.CreateLogger<MySqlEgressPluginModule>();

        // Re-reads the persisted connection and subscriptions from the settings section.
        static (SqlEgressConnection Connection,
            IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions)
            Reload(IConfiguration section)
        {
            // As a static local function it captures nothing, so every value it returns comes from
            // the section it is handed.
            MySqlEgressOptions current = PluginSettings.BindSettings<MySqlEgressOptions>(section);
            return (new SqlEgressConnection(current.ConnectionString, current.CommandTimeout),
                current.Subscriptions);
        }

        return new SqlEgressInstance(
            context,
            new MySqlEgressDialect(),
            new SqlEgressConnection(options.ConnectionString, options.CommandTimeout),
            options.Subscriptions,
            Reload,
            logger);
    }
}

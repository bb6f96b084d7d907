using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// A configured SQL egress instance: a database target implemented by a
/// <see cref="ISqlEgressDialect"/>, holding the subscriptions that feed it.
/// </summary>
public sealed class SqlEgressInstance : IBridgePlugin, IPluginInstance, IAsyncDisposable, IConnectablePlugin
{
    private readonly ISqlEgressDialect _dialect;
    private readonly SqlEgressWriter _writer;
    private readonly ILogger _log;
    private readonly string _dialectName;

    /// <summary>Live configuration changes. Disposed on <see cref="DisposeAsync"/>.</summary>
    private readonly IDisposable _configChange;

    private volatile IReadOnlyList<EgressSubscription> _subscriptions;

    /// <summary>The live connection settings. Volatile: a reload swaps them atomically.</summary>
    private volatile SqlEgressConnection _connection;

    /// <summary>
    /// Creates an instance with its initial configuration already applied and subscribes for
    /// configuration changes.
    /// </summary>
    /// <param name="context">The plugin's own section as the runtime parsed it at startup.</param>
    /// <param name="dialect">The SQL dialect of the database this instance writes to.</param>
    /// <param name="connection">The parsed, port-type connection settings.</param>
    /// <param name="subscriptions">The parsed, port-type subscriptions, keyed by name.</param>
    /// <param name="reload">How to rebuild the connection and subscription sets from a new configuration section.</param>
    /// <param name="log">Diagnostic logger.</param>
    public SqlEgressInstance(
        IBridgePluginContext context,
        ISqlEgressDialect dialect,
        SqlEgressConnection connection,
        IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions,
        Func<IConfiguration, (SqlEgressConnection Connection, IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> Subscriptions)> reload,
        ILogger log)
    {
        _log = log;
        _dialect = dialect;
        _connection = connection;
        _dialectName = dialect.Name;

        Id = context.Id;
        // The writer gets the raw options, not the converted list, so a subscription skipped for
        // having no Mode is still handed to it.
        _writer = new SqlEgressWriter(connection, subscriptions, new SqlEgressExecutor(dialect, log), log);
        // Volatile reference swap: readers get either the whole old list or the whole new one,
        // never a half-built list.
        _subscriptions = BuildSubscriptions(subscriptions);
        LogConfigWarnings(subscriptions);

        _configChange = context.OnConfigChange(section =>
        {
            // The reload runs the whole swap in order: the writer takes the new settings before
            // the instance's own fields change, so the writer is already on the new settings when
            // listeners learn of the change.
            var (next, definitions) = reload(section);
            _writer.UpdateConfig(next, definitions);
            _connection = next;
            _subscriptions = BuildSubscriptions(definitions);
            LogConfigWarnings(definitions);
            _log.LogInformation("{Dialect} egress instance '{Id}' reloaded; now {Count} subscription(s).",
                _dialectName, Id, _subscriptions.Count);
            // Raised last, after both volatile fields are replaced, so a listener reading
            // Subscriptions sees the reloaded list, never the old one.
            SubscriptionsChanged?.Invoke(this);
        });
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <summary>The writer that applies a node's batch to this database.</summary>
    public IEgressTarget Target => _writer;

    /// <inheritdoc />
    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    /// <inheritdoc />
    public event Action<IBridgePlugin>? SubscriptionsChanged;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>The longest a connection check is allowed to run - an upper bound, not the timeout.</summary>
    private static readonly TimeSpan MaxCheckTimeout = TimeSpan.FromSeconds(8);

    /// <inheritdoc />
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // The configured command timeout wins when it is the tighter constraint. Held to the shorter of
        // that and a fixed maximum, so a check never stalls on a generous query timeout.
        var current = _connection;
        // A zero or negative command timeout falls back to the maximum. For example, 30 s gives 8
        // s, 3 s gives 3 s, and zero gives 8 s.
        var timeout = current.CommandTimeout > TimeSpan.Zero && current.CommandTimeout < MaxCheckTimeout
            ? current.CommandTimeout
            : MaxCheckTimeout;
        // The connection is read once into a local so the string and timeout come from the same
        // settings even if a reload swaps them mid-call.
        return SqlEgressProbe.CheckConnectionAsync(_dialect, current.ConnectionString, timeout, cancellationToken);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // After this, configuration changes no longer reach the instance, so no reload can run
        // against a disposed writer.
        _configChange.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Converts the configured subscription options into the runtime's subscription port type.</summary>
    private IReadOnlyList<EgressSubscription> BuildSubscriptions(
        IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions)
    {
        var result = new List<EgressSubscription>(subscriptions.Count);
        foreach (var (name, o) in subscriptions)
        {
            if (SqlEgressSubscriptionConverter.TryToEgressSubscription(name, o, out var subscription))
            {
                // TryToEgressSubscription sets the out value whenever it returns true, so the
                // null-forgiving operator holds.
                result.Add(subscription!);
            }
            else
            {
                // A subscription without a Mode is left out of the runtime list but the instance
                // still starts, and its validator findings are still logged.
                _log.LogWarning(
                    "{Dialect} egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.",
                    _dialectName, Id, name);
            }
        }
        return result;
    }

    /// <summary>Logs every <see cref="SqlEgressValidator"/> finding at warning level.</summary>
    /// <remarks>Findings do not stop the instance from starting.</remarks>
    private void LogConfigWarnings(IReadOnlyDictionary<string, SqlEgressSubscriptionOptions> subscriptions)
    {
        foreach (var (name, o) in subscriptions)
        {
            foreach (var warning in SqlEgressValidator.Validate(o, name))
            {
                _log.LogWarning("{Dialect} egress instance '{Id}': {Warning}", _dialectName, Id, warning);
            }
        }
    }
}

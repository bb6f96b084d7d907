/*
 * Builds plug-in instances and probes from anonymous settings objects and gives the tests short
 * helpers over them. DeployAsync serializes the settings into a host configuration, binds the
 * instance to its config section, starts it and attaches a RecordingSink. The returned Deployed
 * record then feeds Range, Subscribe and DescribedAsync, and disposing it tears the instance down
 * in the deployer's order. Pushdown helpers build Timestamp predicates from DateTime ticks, row
 * helpers find columns by type and name, and WaitUntilAsync polls for whatever a plug-in delivers
 * on its own threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins.Tests;

/// <summary>
/// Creates plug-in instances the way Connect's ConnectorDeployer does: the instance's section is
/// <c>connectors:{id}:config</c> of the host configuration, the context's lifetime is cancelled on
/// teardown, <c>Create</c> then <c>StartAsync</c> within a budget. Test probes get the candidate
/// settings as their section and no lifetime, as ConnectorProbeContext gives them.
/// </summary>
internal static class ConnectHost
{
    /// <summary>
    /// The 30 second token bounds StartAsync alone, and its source is disposed when the method
    /// returns. The sink is attached only after start, so it records what the instance emits from
    /// then on.
    /// </summary>
    public static async Task<Deployed> DeployAsync(IConnectorPluginModule module, string id, object settings)
    {
        var context = CreateContext(id, settings);
        var instance = module.Create(context);
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await instance.StartAsync(budget.Token);
        var sink = new RecordingSink();
        instance.Datasource.AttachSink(sink);
        return new Deployed(instance, context, sink);
    }

    public static InstanceContext CreateContext(string id, object settings)
    {
        // The settings are nested under connectors, id and config, then read back through the JSON
        // configuration provider, so nested objects become colon-separated keys. For id cn, the
        // instance sees exactly connectors:cn:config, while the sibling name key stays outside its
        // section.
        var json = JsonSerializer.Serialize(new { connectors = new Dictionary<string, object> { [id] = new { name = id, config = settings } } });
        var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
        return new InstanceContext(id, configuration.GetSection($"connectors:{id}:config"));
    }

    public static Task<PluginTestResult> TestAsync(IConnectorPluginModule module, object candidateSettings)
    {
        var json = JsonSerializer.Serialize(candidateSettings);
        // Here the settings are the root of the configuration, with no connectors wrapper, as a
        // probe receives candidate settings directly.
        var section = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
        // No deployed id exists yet, so the probe's id is the module's TypeName in parentheses
        // after new.
        var probe = new ProbeContext("(new " + module.TypeName + ")", section);
        // The cast throws InvalidCastException for a module that is not testable.
        return ((ITestablePlugin<IConnectorPluginContext>)module).TestAsync(probe, CancellationToken.None);
    }

    /// <summary>
    /// A null pushdown becomes PushdownRequest.Empty, which is how the catalogue paths are read.
    /// </summary>
    public static ConnectorRangeResponse Range(this Deployed d, string path, PushdownRequest? pushdown = null) =>
        d.Instance.Datasource.GetRange(new ConnectorRangeRequest(path, pushdown ?? PushdownRequest.Empty));

    /// <summary>
    /// Sends a single request with a null fourth argument and returns its only acknowledgement.
    /// </summary>
    public static SubscriptionAck Subscribe(this Deployed d, Guid id, string path, PushdownRequest? pushdown = null) =>
        d.Instance.Datasource.Subscribe(new[] { new SubscriptionRequest(id, path, pushdown ?? PushdownRequest.Empty, null) }).Single();

    /// <summary>Polls until the condition holds; fails after the bound.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 20)
    {
        // The condition is checked before the clock, so a condition that already holds returns at
        // once. Otherwise it is retried every 25 ms, and because the deadline is checked only
        // between tries, failure comes just after the given seconds, 20 by default.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                throw new TimeoutException("Timed out waiting for " + what + ".");
            await Task.Delay(25);
        }
    }

    public static async Task<IReadOnlyList<DatasourceDescriptor>> DescribedAsync(this Deployed d)
    {
        IReadOnlyList<DatasourceDescriptor> described = Array.Empty<DatasourceDescriptor>();
        // The lambda stores each Describe result in described, so the list returned is the last
        // one read, which is the first non-empty one. The catalogue is filled after start, hence
        // the wait.
        await WaitUntilAsync(() => (described = d.Instance.Datasource.Describe()).Count > 0, "the catalogue");
        return described;
    }

    // ----- pushdown -----

    public static FieldRefExpr Field(string name) => new(new[] { name });

    /// <summary>
    /// The literal carries the DateTime's ticks as given, with no conversion, so callers must pass
    /// UTC times.
    /// </summary>
    public static ComparePredicate Ts(PushdownCompareOp op, DateTime utc) => new(op, Field("Timestamp"), new DateTimeLiteralExpr(utc.Ticks));

    /// <summary>
    /// A single predicate is passed as it is, while two or more are wrapped in an AndPredicate. No
    /// sort keys are set.
    /// </summary>
    public static PushdownRequest Where(params PushdownPredicate[] all) =>
        new(all.Length == 1 ? all[0] : new AndPredicate(all), Array.Empty<PushdownSortKey>(), null, null);

    // ----- rows -----

    public static T Col<T>(this CompoundRowSet rows, string name) where T : Column =>
        rows.Columns.OfType<T>().Single(c => NameOf(c) == name);

    /// <summary>
    /// Maps each listed column type to its Name; any other type yields an empty string. Col
    /// requires exactly one column of the type with the name, so it never matches such a column and
    /// throws.
    /// </summary>
    public static string NameOf(Column column) => column switch
    {
        DoubleColumn c => c.Name,
        LongColumn c => c.Name,
        StringColumn c => c.Name,
        BoolColumn c => c.Name,
        DateTimeColumn c => c.Name,
        FloatColumn c => c.Name,
        IntColumn c => c.Name,
        _ => "",
    };

    /// <summary>
    /// Holds what DeployAsync made, so a test can reach the instance's datasource, its context and
    /// the sink that records its output.
    /// </summary>
    public sealed record Deployed(IConnectorPlugin Instance, InstanceContext Context, RecordingSink Sink) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The deployer's teardown: cancel the lifetime, dispose the instance, then the context.
            Context.CancelLifetime();
            await Instance.DisposeAsync();
            // The context goes last, after the instance that was given its lifetime token.
            Context.Dispose();
        }
    }

    /// <summary>
    /// Context for a deployed instance, with a fixed id, no alias, a name equal to the id, null
    /// logging and health, and a lifetime the test cancels at teardown.
    /// </summary>
    internal sealed class InstanceContext(string id, IConfiguration section) : IConnectorPluginContext, IDisposable
    {
        private readonly CancellationTokenSource _lifetime = new();
        private readonly List<IDisposable> _watches = new();

        public string Id { get; } = id;
        public string? Alias => null;
        public string? Name => Id;
        public IConfiguration Section { get; } = section;
        public ILoggerFactory LoggerFactory => NullLoggerFactory.Instance;
        public string CertificatesPath => Path.GetTempPath();
        public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;
        public CancellationToken Lifetime => _lifetime.Token;

        public IDisposable OnConfigChange(Action<IConfiguration> handler)
        {
            // ChangeToken.OnChange takes a fresh reload token after each change, so the handler
            // runs on every reload, not just the first. The registration is also kept so that
            // Dispose can end it.
            var watch = ChangeToken.OnChange(() => Section.GetReloadToken(), () => handler(Section));
            _watches.Add(watch);
            return watch;
        }

        public void CancelLifetime() => _lifetime.Cancel();

        public void Dispose()
        {
            foreach (var watch in _watches)
                watch.Dispose();
            // Cancelling here covers a context disposed without CancelLifetime; cancelling a
            // source that is already cancelled does nothing.
            _lifetime.Cancel();
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Probe context, whose lifetime never cancels. OnConfigChange returns a default registration
    /// and drops the handler, so it is never called.
    /// </summary>
    private sealed class ProbeContext(string id, IConfiguration section) : IConnectorPluginContext
    {
        public string Id { get; } = id;
        public IConfiguration Section { get; } = section;
        public ILoggerFactory LoggerFactory => NullLoggerFactory.Instance;
        public string CertificatesPath => Path.GetTempPath();
        public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;
        public CancellationToken Lifetime => CancellationToken.None;
        public IDisposable OnConfigChange(Action<IConfiguration> handler) => new CancellationTokenRegistration();
    }
}

/// <summary>Records what a plug-in hands to Atlas's subscription sink.</summary>
internal sealed class RecordingSink : ISubscriptionSink
{
    /// <summary>
    /// Concurrent queues, because the plug-in's background tasks add entries while the test thread
    /// reads them.
    /// </summary>
    public ConcurrentQueue<(Guid Id, CompoundRowSet Rows, EmitKind Kind, long AsOf)> Rows { get; } = new();
    public ConcurrentQueue<(Guid Id, SubscriptionStatus Status, string? Reason)> Statuses { get; } = new();
    public ConcurrentQueue<(Guid Id, long T)> Watermarks { get; } = new();

    public void OnRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT) => Rows.Enqueue((subscriptionId, rows, kind, asOfT));

    public void OnStatus(Guid subscriptionId, SubscriptionStatus status, string? reason) => Statuses.Enqueue((subscriptionId, status, reason));

    public void OnWatermark(Guid subscriptionId, long watermarkT) => Watermarks.Enqueue((subscriptionId, watermarkT));

    /// <summary>
    /// Lazy: each enumeration filters the entries the queue holds at that moment, so repeated calls
    /// inside WaitUntilAsync see new rows.
    /// </summary>
    public IEnumerable<CompoundRowSet> Of(Guid id, EmitKind kind) => Rows.Where(r => r.Id == id && r.Kind == kind).Select(r => r.Rows);

    public bool Has(Guid id, SubscriptionStatus status) => Statuses.Any(s => s.Id == id && s.Status == status);
}

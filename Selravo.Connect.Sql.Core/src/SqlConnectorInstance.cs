/*
 * Exposes configured SQL queries as a datasource whose topics are compiled key templates. All
 * configuration lives in one immutable State built from the options and replaced whole on a
 * settings change; Describe, GetRange, Subscribe and every poll tick take a snapshot of it, so a
 * change applies from the next call or tick. Range reads match the path against the first topic
 * that accepts it, translate the pushdown for the dialect, compose the SQL and block on the read.
 * Each subscription runs its own polling task with its own cancellation source and is registered
 * with a heartbeat scheduler. AttachSink must come before Subscribe.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// One SQL connector instance: every configured query becomes a topic under
/// <c>{InstanceId}/{Topic}</c> (a key with placeholders becomes a template). Range reads wrap the
/// query with the pushdown the dialect can take and hand the rest back as residual; live
/// subscriptions re-poll the query, in watermark mode (rows past the last watermark) when the
/// query names a watermark column and in re-snapshot mode (the whole result, sent again only when
/// its fingerprint changed) otherwise.
/// </summary>
internal sealed class SqlConnectorInstance : IConnectorPlugin, IDatasource, IConnectablePlugin
{
    private readonly IConnectorPluginContext _context;
    private readonly ILogger _log;
    private readonly ISqlDialect _dialect;
    /// <summary>
    /// Disposed in DisposeAsync so that settings changes are no longer delivered.
    /// </summary>
    private readonly IDisposable _configSubscription;
    /// <summary>
    /// Given PushWatermark, the only place this class calls OnWatermark; subscriptions are
    /// registered with their poll interval and allowed latency, and each emit is reported to it.
    /// </summary>
    private readonly ConnectorHeartbeatScheduler _heartbeat;
    /// <summary>
    /// Guards the _state and _sink references; readers copy the reference and work on it outside
    /// the lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Subscription id to its poll's cancellation source; an entry exists from Subscribe until
    /// Unsubscribe or DisposeAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Subscription> _subscriptions = new();

    // Swapped whole on a configuration change; read as a snapshot.
    private State _state;
    private ISubscriptionSink? _sink;
    private volatile bool _disposed;

    private sealed record Topic(TopicTemplate Template, SqlQueryOptions Query);

    /// <summary>
    /// ConfigErrors holds one message per query left out, which TestAsync reports.
    /// </summary>
    private sealed record State(
        SqlConnectorOptions Options,
        SqlTopicConnection Connection,
        IReadOnlyList<Topic> Topics,
        IReadOnlyList<string> ConfigErrors);

    private sealed class Subscription(Guid id, CancellationTokenSource cts)
    {
        public Guid Id { get; } = id;
        public CancellationTokenSource Cts { get; } = cts;
    }

    public SqlConnectorInstance(IConnectorPluginContext context, SqlConnectorOptions options, ILogger logger, ISqlDialect dialect)
    {
        _context = context;
        _log = logger;
        _dialect = dialect;
        // Built before the config subscription is taken, so OnConfigChanged always has a state to
        // replace.
        _state = BuildState(options);
        _heartbeat = new ConnectorHeartbeatScheduler(PushWatermark);
        _configSubscription = context.OnConfigChange(OnConfigChanged);
    }

    public string Id => _context.Id;

    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;

    /// <summary>
    /// Nothing is opened here; the first read, poll or probe uses the connection.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private State BuildState(SqlConnectorOptions options)
    {
        var topics = new List<Topic>();
        var errors = new List<string>();
        // Topics keep the enumeration order of Queries, and TryMatch takes the first match, so
        // this order decides which topic wins when several templates accept one path.
        foreach (var (key, query) in options.Queries)
        {
            // A query the engine refuses, or a key that does not compile, is left out and reported
            // by Test rather than failing the whole instance.
            var rejected = _dialect.Rejects.Check(query.Sql);
            if (rejected is not null)
            {
                errors.Add($"Query '{key}': {rejected}");
                _log.LogWarning("SQL connector {Id}: query '{Topic}' left out: {Reason}", _context.Id, key, rejected);
                continue;
            }

            try
            {
                // Only ArgumentException from Compile is caught; any other exception escapes
                // BuildState, and so the constructor or OnConfigChanged.
                topics.Add(new Topic(
                    TopicTemplate.Compile(_context.Id + "/" + key, query.Parameters, query.Sql, query.RecompileOnPushdown),
                    query));
            }
            catch (ArgumentException ex)
            {
                errors.Add($"Query '{key}': {ex.Message}");
                _log.LogWarning("SQL connector {Id}: query '{Topic}' left out: {Reason}", _context.Id, key, ex.Message);
            }
        }

        // Each state gets its own connection object, so after a settings change new reads use the
        // new string and timeout, while a poll tick already running finishes with the old one.
        return new State(options, new SqlTopicConnection(_dialect, options.ConnectionString, options.CommandTimeout), topics, errors);
    }

    private State Snapshot()
    {
        lock (_stateLock)
        {
            return _state;
        }
    }

    private void OnConfigChanged(IConfiguration section)
    {
        // After disposal, settings changes are ignored.
        if (_disposed)
            return;

        SqlConnectorOptions options;
        try
        {
            options = PluginSettings.BindSettings<SqlConnectorOptions>(section);
        }
        catch (Exception ex)
        {
            // Settings that fail to bind keep the old state; settings that bind but contain
            // rejected queries replace it, and those topics disappear until the queries are
            // corrected.
            _log.LogWarning(ex, "SQL connector {Id}: the changed settings do not bind; keeping the previous ones.", _context.Id);
            return;
        }

        var next = BuildState(options);
        lock (_stateLock)
        {
            _state = next;
        }

        // Raised outside the lock, after the new state is visible.
        DescriptorsChanged?.Invoke(this);
    }

    // ----- IDatasource -----

    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        var state = Snapshot();
        if (state.Topics.Count == 0)
            return Array.Empty<DatasourceDescriptor>();

        // Topics without parameters are advertised as fixed paths and those with parameters as
        // templates, both in their wire form.
        var paths = state.Topics.Where(t => t.Template.Parameters.Count == 0).Select(t => t.Template.WireForm).ToArray();
        var templates = state.Topics.Where(t => t.Template.Parameters.Count > 0).Select(t => t.Template.WireForm).ToArray();
        return new[]
        {
            new DatasourceDescriptor(_dialect.DatasourceIdPrefix + ":" + Id, Array.Empty<ParameterDescriptor>(), paths, templates,
                Alias: _context.Alias),
        };
    }

    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        var state = Snapshot();
        if (!TryMatch(state, request.BindingPath, out var topic, out var templateParameters))
        {
            // A path no topic accepts returns zero rows and hands the whole pushdown back as
            // residual.
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), PushdownResidual.From(request.Pushdown));
        }

        // Translate splits the pushdown into what the dialect can run as SQL and parameters, and a
        // residual that goes back to the caller.
        var pushdown = PushdownTranslator.Translate(request.Pushdown, _dialect);
        // The query is recompiled with the pushdown only when its template asks for it and the
        // pushdown is not empty.
        var sql = SqlQueryComposer.Compose(topic.Query.Sql, pushdown, _dialect, topic.Template.RecompileOnPushdown && !request.Pushdown.IsEmpty);
        // Template parameters come first, then pushdown parameters; the read is awaited
        // synchronously and its exceptions reach the caller.
        var rows = state.Connection.ReadAsync(sql, templateParameters.Concat(pushdown.Parameters), _context.Lifetime)
            .GetAwaiter().GetResult();
        return new ConnectorRangeResponse(rows, pushdown.Residual);
    }

    private bool TryMatch(State state, string bindingPath, out Topic topic, out IReadOnlyList<DbParameter> parameters)
    {
        foreach (var candidate in state.Topics)
        {
            // The out parameters are the DbParameters the template produced from the path; on no
            // match, topic is null and the list is empty.
            if (candidate.Template.TryMatch(bindingPath, _dialect, out parameters))
            {
                topic = candidate;
                return true;
            }
        }

        topic = null!;
        parameters = Array.Empty<DbParameter>();
        return false;
    }

    public void AttachSink(ISubscriptionSink sink)
    {
        lock (_stateLock)
        {
            _sink = sink;
        }
    }

    private ISubscriptionSink? SinkSnapshot()
    {
        lock (_stateLock)
        {
            return _sink;
        }
    }

    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        var state = Snapshot();
        var acks = new SubscriptionAck[requests.Count];
        for (int i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            // Checked per request, so a sink attached mid-loop is seen by later requests.
            if (_disposed || SinkSnapshot() is null)
            {
                acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                    "SQL datasource: no subscription sink is attached to this plugin instance.");
                continue;
            }

            if (!TryMatch(state, request.BindingPath, out var topic, out _))
            {
                acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    $"SQL datasource: no query matches '{request.BindingPath}'.");
                continue;
            }

            // Subscriptions are off only when the query's Subscription block sets NotSupported;
            // with no block they are on.
            if (topic.Query.Subscription is { NotSupported: true })
            {
                acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "SQL datasource: subscriptions are disabled for this query.");
                continue;
            }

            var defaults = state.Options.Subscription;
            var pollInterval = topic.Query.Subscription?.PollInterval ?? defaults.PollInterval;
            // Query settings win over instance defaults, and latency falls back to twice the poll
            // interval, e.g. a 5 s interval with no AllowedLatency anywhere gives 10 s.
            var allowedLatency = topic.Query.Subscription?.AllowedLatency ?? defaults.AllowedLatency ?? pollInterval * 2;
            // The ack's residual is computed the same way each poll tick translates the pushdown.
            var residual = PushdownTranslator.Translate(request.Pushdown, _dialect).Residual;

            // A repeated id is acknowledged again without starting a second poll.
            if (_subscriptions.ContainsKey(request.SubscriptionId))
            {
                acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.Active, residual, null, allowedLatency);
                continue;
            }

            // Linked to the host lifetime, so shutdown stops every poll as well as Unsubscribe.
            var sub = new Subscription(request.SubscriptionId, CancellationTokenSource.CreateLinkedTokenSource(_context.Lifetime));
            // Registered in the dictionary and the scheduler before the poll starts, so an
            // Unsubscribe right after Subscribe finds and cancels it.
            _subscriptions[request.SubscriptionId] = sub;
            _heartbeat.Register(request.SubscriptionId, pollInterval, allowedLatency);
            acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.Active, residual, null, allowedLatency);
            // The ack is returned before the first poll; the snapshot arrives later through the
            // sink.
            _ = Task.Run(() => PollAsync(sub, request, pollInterval, allowedLatency, sub.Cts.Token));
        }

        return acks;
    }

    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        foreach (var id in subscriptionIds)
        {
            // Ids that are unknown or already removed are skipped, so repeats do nothing.
            if (_subscriptions.TryRemove(id, out var sub))
            {
                _heartbeat.Unregister(id);
                // Cancelling ends the poll's timer wait or read, which the loop treats as a quiet
                // stop.
                sub.Cts.Cancel();
                sub.Cts.Dispose();
            }
        }
    }

    private async Task PollAsync(Subscription sub, SubscriptionRequest request, TimeSpan pollInterval, TimeSpan allowedLatency, CancellationToken ct)
    {
        // Watermark, last hash and snapshot flag are local to this poll, so each subscription
        // tracks its own progress.
        object? watermark = null;
        (long Count, long Sum)? lastHash = null;
        bool snapshotSent = false;
        // The do-while polls once at once, then once per timer tick.
        using var timer = new PeriodicTimer(pollInterval);
        try
        {
            do
            {
                var state = Snapshot();
                var sink = SinkSnapshot();
                // Inside a do-while, continue jumps to the timer wait, so a missing sink or a path
                // no longer matched after a settings change only skips this tick.
                if (sink is null || !TryMatch(state, request.BindingPath, out var topic, out var templateParameters))
                    continue;

                var watermarkColumn = topic.Query.Subscription?.WatermarkColumn;
                var pushdown = PushdownTranslator.Translate(request.Pushdown, _dialect);
                var parameters = templateParameters.Concat(pushdown.Parameters).ToList();

                // Watermark mode: after the snapshot only rows past the last seen watermark are read.
                if (snapshotSent && watermarkColumn is not null && watermark is not null
                    && _dialect.TryEscapeIdentifier(watermarkColumn, out var escaped))
                {
                    // E.g. with last maximum 10:05, the read gets the existing WHERE in
                    // parentheses AND escaped column > watermark parameter bound to 10:05.
                    var condition = escaped + " > " + _dialect.WatermarkParameterName;
                    pushdown = pushdown with
                    {
                        WhereClause = pushdown.WhereClause is null ? condition : "(" + pushdown.WhereClause + ") AND " + condition,
                    };
                    parameters.Add(_dialect.CreateValueParameter(_dialect.WatermarkParameterName, watermark));
                }

                var sql = SqlQueryComposer.Compose(topic.Query.Sql, pushdown, _dialect, topic.Template.RecompileOnPushdown && !request.Pushdown.IsEmpty);
                CompoundRowSet rows;
                try
                {
                    rows = await state.Connection.ReadAsync(sql, parameters, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "SQL connector {Id}: poll for subscription {SubscriptionId} failed.", _context.Id, sub.Id);
                    // A failed read skips the tick without ending the subscription; snapshotSent
                    // stays false, so the snapshot waits for the first successful read.
                    continue;
                }

                // Emits are stamped now minus the allowed latency, e.g. at 12:00:10 with 10 s
                // latency the as-of is 12:00:00.
                long asOfT = DateTime.UtcNow.Ticks - allowedLatency.Ticks;
                if (watermarkColumn is not null)
                {
                    // The watermark moves only when the read returned a non-null value in that
                    // column, matched case-insensitively; an empty poll keeps the previous one.
                    watermark = MaxValue(rows, watermarkColumn) ?? watermark;
                    // The first read always goes out as the Snapshot, even with zero rows; later
                    // reads go out as an Update only when they returned rows.
                    if (!snapshotSent || rows.RowCount > 0)
                    {
                        sink.OnRows(sub.Id, rows, snapshotSent ? EmitKind.Update : EmitKind.Snapshot, asOfT);
                        _heartbeat.NotifyValueEmit(sub.Id);
                    }
                }
                else
                {
                    // Re-snapshot mode: the whole result goes out again only when it changed.
                    var hash = RowSetHasher.Hash(rows);
                    // The first result always differs from null and is sent; after that the whole
                    // result is sent again as a Snapshot only when its count-and-sum hash changed.
                    if (lastHash != hash)
                    {
                        lastHash = hash;
                        sink.OnRows(sub.Id, rows, EmitKind.Snapshot, asOfT);
                        _heartbeat.NotifyValueEmit(sub.Id);
                    }
                }

                // SnapshotComplete is sent once, after the first successful read, in either mode.
                if (!snapshotSent)
                {
                    snapshotSent = true;
                    sink.OnStatus(sub.Id, SubscriptionStatus.SnapshotComplete, null);
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SQL connector {Id}: subscription {SubscriptionId} stopped.", _context.Id, sub.Id);
            // Any other error ends this poll with Faulted; a sink that throws while taking that
            // status is ignored.
            try { SinkSnapshot()?.OnStatus(sub.Id, SubscriptionStatus.Faulted, ex.Message); } catch { }
        }
    }

    /// <summary>The largest non-null value of the named column, or null when it has none.</summary>
    private static object? MaxValue(CompoundRowSet rows, string columnName)
    {
        // Only the first column whose name matches is scanned; columns of unlisted types are never
        // matched.
        object? max = null;
        foreach (var column in rows.Columns)
        {
            (string name, bool[]? nulls, Func<int, object> get) = column switch
            {
                LongColumn c => (c.Name, c.Nulls, i => c.Values[i]),
                IntColumn c => (c.Name, c.Nulls, i => c.Values[i]),
                DoubleColumn c => (c.Name, c.Nulls, i => c.Values[i]),
                FloatColumn c => (c.Name, c.Nulls, i => c.Values[i]),
                DateTimeColumn c => (c.Name, c.Nulls, i => new DateTime(c.Ticks[i], DateTimeKind.Utc)),
                StringColumn c => (c.Name, c.Nulls, i => c.Values[i]),
                BoolColumn c => (c.Name, c.Nulls, (Func<int, object>)(i => c.Values[i])),
                _ => (string.Empty, (bool[]?)null, (Func<int, object>)(_ => null!)),
            };
            if (!string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                continue;

            for (int i = 0; i < rows.RowCount; i++)
            {
                if (nulls is not null && nulls[i])
                    continue;
                var value = get(i);
                // Comparer<object>.Default goes through the value's IComparable, and all values
                // compared come from one column, so they share a type; DateTime columns compare as
                // UTC DateTime values.
                if (max is null || Comparer<object>.Default.Compare(value, max) > 0)
                    max = value;
            }

            // Null when the column has no rows or all its rows are null.
            return max;
        }

        return null;
    }

    private void PushWatermark(Guid subscriptionId, long watermarkT)
    {
        try
        {
            // Exceptions are logged rather than thrown back into the heartbeat scheduler.
            SinkSnapshot()?.OnWatermark(subscriptionId, watermarkT);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "SQL connector {Id}: sink.OnWatermark threw for {SubscriptionId}.", _context.Id, subscriptionId);
        }
    }

    // ----- Test and connection -----

    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        var state = Snapshot();
        // Any rejected query fails the test before any connection attempt; one error reads "1
        // query is not usable.", three read "3 queries are not usable."
        if (state.ConfigErrors.Count > 0)
        {
            return PluginTestResult.Failed(
                $"{state.ConfigErrors.Count} quer{(state.ConfigErrors.Count == 1 ? "y is" : "ies are")} not usable.",
                TimeSpan.Zero,
                state.ConfigErrors.Select(e => new PluginTestError("Queries", e, "Queries")).ToArray());
        }

        // The dialect runs the connection test against the current settings and topic count.
        return await _dialect.TestAsync(state.Options.ConnectionString, state.Options.CommandTimeout, state.Topics.Count, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Snapshot().Connection.ProbeAsync(cancellationToken).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (SqlConnectionFailedException ex)
        {
            // This exception already carries a result; other failures are classified by the
            // dialect, and cancellation propagates.
            return ex.Result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return _dialect.ClassifyConnectionFailure(ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        _configSubscription.Dispose();
        // Cancels and disposes every poll before the heartbeat scheduler is disposed.
        Unsubscribe(_subscriptions.Keys.ToArray());
        await _heartbeat.DisposeAsync().ConfigureAwait(false);
    }
}

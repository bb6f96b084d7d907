using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Connect.Activity;
using Selravo.Connect.Plugins;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Core.Host;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect;

// Owns the SignalR client lifecycle for ONE connector: builds, connects,
// handshakes. A Worker Service (BackgroundService) so the generic host drives
// its Start/Stop. Inbound RPC (GetRange, Subscribe, Unsubscribe) is wired here;
// the manager owns request handling / filter matching / sink registration.
//
// Each worker owns ONE configured Atlas target (the first entry of
// Options.Atlases, or the default target when none is configured). Connection
// facts are read live from configuration through LiveTarget(), and a
// configuration change that alters the address or sign-in replaces the
// connection (ReplaceConnectionAsync).
public class ConnectorWorker : BackgroundService, IConnectablePlugin
{
    internal const string TargetsPage = "Targets";

    private readonly ConnectorSupervisor _manager;
    private readonly ConnectorOptions _options;
    private readonly ConnectorInstance _instance;
    private AtlasOptions _primaryAtlas;
    private readonly ILogger<ConnectorWorker> _log;
    private readonly HubConnectionSubscriptionSink _sink;
    private PulseClientCredentialsHandler _tokenHandler;
    private readonly ILogger<PulseClientCredentialsHandler> _tokenLog;
    private readonly IConfiguration _configuration;
    private readonly SemaphoreSlim _replaceLock = new(1, 1);
    private readonly SemaphoreSlim _handshakeLock = new(1, 1);

    // Targets-page settings are watched against this single-target worker.
    // The token handler resolves the sign-in live on every token request
    // (ResolveAuth). Address or sign-in changes are watched by the worker:
    // each configuration reload compares this fingerprint with the live one,
    // and a difference means reconnect.
    private CancellationTokenSource _connectCts;
    private string _targetFingerprint;
    private volatile string _state = "Initial";
    private HubConnection _connection;
    private DateTimeOffset? _lastHandshakeAt;
    private Guid? _lastAtlasSessionId;
    private readonly ConcurrentDictionary<Guid, byte> _activeSubscriptionIds = new();

    // Null for the unnamed default target (an AtlasOptions bound straight to
    // configuration), whose connection values are cold: its worker watches no
    // configuration reloads, and a restart re-reads configuration.
    private readonly string _primaryKey;

    // The reason this connection last failed or recovered, in the same
    // classified form the hosting plugin reports, so the connector list shows
    // what the portal home page would. Null until the first report.
    private PluginConnectionResult _lastResult;

    // Fires on every report of the connection's state — the second copy of
    // the reason the worker writes to the log.
    public event Action<PluginConnectionResult> ConnectionReported;

    public ConnectorWorker(
        ConnectorSupervisor manager,
        IOptions<ConnectorOptions> options,
        ConnectorInstance instance,
        ILogger<ConnectorWorker> log,
        ILoggerFactory loggerFactory,
        RouteActivityStore routeActivity,
        ILogger<PulseClientCredentialsHandler> tokenLog,
        IConfiguration configuration)
    {
        _manager = manager;
        _options = options.Value;
        _instance = instance;
        // Only the first configured target is owned; any further entries in Atlases are not
        // connected by this worker.
        var keys = _options.Atlases.Count > 0 ? _options.Atlases.Keys.First() : null;
        // With no configured targets, a default entry with the default host is built once here and
        // never re-read, which is why _primaryKey stays null.
        _primaryAtlas = keys is null ? new AtlasOptions { Config = new AtlasAddressOptions { Host = AtlasOptions.DefaultAddress.Host } } : _options.Atlases[keys];
        _primaryKey = keys;
        _log = log;
        _configuration = configuration;
        _tokenLog = tokenLog;
        _tokenHandler = NewTokenHandler();
        // The fingerprint is taken at construction, so the first reload compares against the
        // settings this worker started with.
        _targetFingerprint = ConnectionFingerprint();

        _manager.RoutesChanged += OnRoutesChanged;

        _sink = new HubConnectionSubscriptionSink(
            () => _connection,
            loggerFactory.CreateLogger<HubConnectionSubscriptionSink>(),
            routeActivity);
        // The sink reads _connection through a delegate on each use, so it always sends on
        // whichever connection is current after a replace.
        _manager.AttachSink(_sink);
    }

    public ConnectorOptions Options => _options;
    public string Serial => _instance.Serial;
    public string Name => _instance.Name;

    // Lets the manager show live status per registered connector without
    // casting IHostedService. SignalR connection state lives in Microsoft
    // types (Connecting / Connected / Reconnecting / Disconnected); we
    // surface the string label so callers stay decoupled from the SignalR
    // version.
    public string ConnectionState => _state;

    public DateTimeOffset? LastHandshakeAt => _lastHandshakeAt;

    // Which configured Atlas target this worker owns; null for the unnamed
    // default target.
    public string PrimaryKey => _primaryKey;

    private void Report(PluginConnectionResult result)
    {
        // The last result is kept before subscribers run, so ProbeConnectionAsync returns it even
        // if a subscriber throws.
        _lastResult = result;
        try
        {
            ConnectionReported?.Invoke(result);
        }
        catch (Exception ex)
        {
            // A throwing subscriber is logged at Debug and not rethrown, so one listener cannot
            // break the connect or retry path that is reporting.
            _log.LogDebug(ex, "A connection status subscriber threw.");
        }
    }

    public Task<Selravo.Core.Plugins.Abstractions.PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        => Task.FromResult(_lastResult
            ?? (_primaryAtlas.HasHost
                ? Selravo.Core.Plugins.Abstractions.PluginConnectionResult.Connecting(
                    $"Connecting to {_primaryAtlas.HubUrl}.")
                : Selravo.Core.Plugins.Abstractions.PluginConnectionResult.Refused(
                    HostNotSet(_primaryAtlas.Name, _primaryKey))));

    // What the owner is shown and logged while its target has no host: the
    // same sentence in both.  Not a connection error — nothing is on the wire.
    internal static string HostNotSet(string name, string key) => $"{TargetLabel(name, key)}: the Atlas host is not set. Enter it on the Targets page.";

    // What the logs show on every failed connection attempt: the reason as
    // one sentence that names the endpoint, the sign-in in use, and what to
    // do.
    private Selravo.Core.Plugins.Abstractions.PluginConnectionResult Classify(Exception ex)
    {
        // The current auth result decides whether the classified reason mentions a sent token or a
        // host with sign-in turned off.
        var auth = _tokenHandler.CurrentResult();
        return Selravo.Core.Plugins.Abstractions.ConnectionFailureClassifier.Classify(
            ex,
            "Atlas",
            TargetLabel(_primaryAtlas.Name, _primaryKey),
            TargetsPage,
            auth.SendsToken,
            auth.HostSignInOff).ToResult();
    }

    // Test-only seam: lets tests drive InvokeAsync locally against an
    // unstarted HubConnection without going through the manager.
    internal HubConnection Connection => _connection;

    // Test-only seam: lets tests exercise the subscription reset path
    // without having to round-trip a real Atlas Handshake.
    internal IReadOnlyCollection<Guid> ActiveSubscriptionIdsForTests
        => [.. _activeSubscriptionIds.Keys];

    internal void TrackActiveSubscriptionIdForTests(Guid subscriptionId)
        => _activeSubscriptionIds.TryAdd(subscriptionId, 0);

    // Test-only seam: lets tests install a fake HubConnection and
    // confirm HandshakeAsync calls through to it. We don't drive the
    // outer ExecuteAsync lifecycle (it requires a real BackgroundService
    // host); this just exercises the handshake logic the lifecycle relies on.
    internal Task TriggerHandshakeAsyncForTests(CancellationToken ct = default)
        => HandshakeAsync(ct);

    // The host reloads configuration in place rather than recreating this
    // worker, so the old connection has to be replaced by hand. The
    // connection settings are read live, and a configuration change that
    // alters the address or sign-in stops and restarts the hub connection
    // under the new values. The change watch is disposed when this method
    // ends, so an old worker can't keep reconnecting after the host
    // discards it.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only a named target watches configuration reloads; each reload
        // compares the connection fingerprint and replaces the connection
        // when the address or sign-in changed.
        using var reload = _primaryKey is null
            ? null
            : ChangeToken.OnChange(
                () => _configuration.GetReloadToken(),
                () => OnConfigurationReloaded(stoppingToken));
        // The first connect runs through the same replace path as later changes, so startup and
        // reconfiguration share one sequence; the call itself returns once the connect loop has
        // started.
        await ReplaceConnectionAsync(reason: null, stoppingToken).ConfigureAwait(false);

        // The worker stays alive until shutdown, keeping the change watch in scope; cancellation
        // on stop is the normal way out and is swallowed.
        try { await Task.Delay(Timeout.Infinite, stoppingToken); } catch (OperationCanceledException) { }
    }

    // The Targets-page section of this worker's atlas, read now; the unnamed
    // default target is not re-read.
    private AtlasOptions LiveTarget()
    {
        if (_primaryKey is null) return _primaryAtlas; // cold default: no live reads
        var section = _configuration.GetSection("atlases:" + _primaryKey);
        var target = section.Get<AtlasOptions>();
        // A named section that no longer binds falls back to the last known target instead of
        // failing.
        if (target is null) return _primaryAtlas;

        target.Config.Auth ??= new AtlasAuthOptions();
        // The mode is read through StoredMode rather than the binder, so the value the auth UI
        // wrote is parsed the same way everywhere it is read.
        target.Config.Auth.Mode = StoredMode(section.GetSection("config:auth"));
        return target;
    }

    // The address the auth UI writes — `atlases:<name>:config:auth:mode` —
    // reads back as the mode it stored.
    internal static ConnectionAuthMode StoredMode(IConfiguration auth)
        => StoredConnectionAuthMode.Parse(ConfigurationText.Of(auth, "mode"));

    internal static string TargetFingerprint(AtlasOptions target)
    {
        // A null auth block hashes like an empty one, so adding or removing an empty auth section
        // alone does not force a reconnect.
        var auth = target.Config.Auth ?? new AtlasAuthOptions();
        var joined = string.Join(
            '\n',
            target.HubUrl,
            auth.Mode,
            auth.ClientId,
            auth.ClientSecret,
            auth.IdP?.Host,
            auth.IdP?.Port,
            auth.IdP?.UseTls);
        // Hashing keeps the client secret out of the stored value while still detecting any change
        // to it; any change in any listed field changes the whole hex string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    // The fingerprint of the connection settings: the configured Atlas target
    // plus, for an automatic target, the live connector-host identity.
    private string ConnectionFingerprint()
    {
        var target = LiveTarget();
        var fingerprint = TargetFingerprint(target);
        // Only automatic sign-in depends on the connector host's identity, so only then does a
        // change to that identity count as a reason to reconnect.
        if ((target.Config.Auth ?? new AtlasAuthOptions()).Mode != ConnectionAuthMode.Host)
            return fingerprint;

        var identity = PulseConnection.HostIdentity(_configuration, "Connect");
        var joined = string.Join(
            '\n',
            fingerprint,
            identity.AuthEnabled,
            identity.ClientId,
            identity.ClientSecret,
            identity.Host,
            identity.Port,
            identity.UseTls);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    // Fires for every configuration change, so nothing gets out of step with
    // a save. Reconnects only when an address or sign-in value actually
    // changed; the ladder's reset and a retry "now" ride along in
    // ReplaceConnectionAsync.
    private void OnConfigurationReloaded(CancellationToken stoppingToken)
    {
        // A reload arriving during shutdown is ignored, so no replace is started after stopping
        // began.
        if (stoppingToken.IsCancellationRequested) return;

        var fingerprint = ConnectionFingerprint();
        // Exchange stores the new fingerprint and hands back the old one in one step, so two
        // reloads racing here cannot both see a change for the same save; only a reload whose
        // fingerprint differs from the stored one goes on to replace the connection.
        if (string.Equals(Interlocked.Exchange(ref _targetFingerprint, fingerprint), fingerprint, StringComparison.Ordinal))
            return;

        // The replace runs off the reload callback's thread, because it awaits the replace lock
        // and connection teardown.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReplaceConnectionAsync(reason: "its address or sign-in changed", stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Shutting down mid-replace; nothing to recover.
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Reconnecting to the changed Atlas target failed; the next save or a restart retries it.");
            }
        });
    }

    private PulseClientCredentialsHandler NewTokenHandler()
    {
        var connection = TargetLabel(_primaryAtlas.Name, _primaryKey);
        // The key is copied into a local so the token callback keeps the key this handler was
        // built for.
        var key = _primaryKey;
        return new PulseClientCredentialsHandler(
                () => ResolveAuth(_configuration, key, connection), _tokenLog, connection);
    }

    // Tears down the current HubConnection and connects a fresh one to the
    // address and sign-in read now. Used at startup and when the address or
    // sign-in change. Serialized: a second caller waits for the first.
    private async Task ReplaceConnectionAsync(string reason, CancellationToken stoppingToken)
    {
        await _replaceLock.WaitAsync(stoppingToken).ConfigureAwait(false);
        try
        {
            // Cancelling the pending connect loop first stops the previous connection's retry
            // ladder from racing the fresh one. The source is disposed here and _connectCts is
            // cleared, so nothing else cancels it after this.
            var pending = _connectCts;
            if (pending is not null)
            {
                pending.Cancel();
                pending.Dispose();
                _connectCts = null;
            }

            var old = _connection;
            // Re-resolve the options the connection and the auth handler read,
            // and rebuild the handler so none of its caches — including a
            // token last issued under a sign-in the host has since broken —
            // can outlive the configuration they were issued under.
            _primaryAtlas = LiveTarget();
            _tokenHandler = NewTokenHandler();
            // The fingerprint is stored again under the lock, so a reload that arrives after this
            // replace compares against the values actually in use.
            Interlocked.Exchange(ref _targetFingerprint, ConnectionFingerprint());

            // With no host, the worker never builds a connection, and the status reports Refused
            // rather than a connection error; a later save that sets a host changes the
            // fingerprint and comes back through here.
            if (!_primaryAtlas.HasHost)
            {
                // Nothing to connect to: close the outbound endpoint but
                // keep the entry — the connector list and the Targets page
                // still show what is to be configured.
                _connection = null;
                _state = "Closed";
                if (old is not null)
                {
                    // A failure while stopping the old connection is logged and skipped so the
                    // replace can finish; cancellation still propagates.
                    try { await old.StopAsync(stoppingToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { _log.LogDebug(ex, "Stopping the replaced hub connection threw; continuing."); }
                    await old.DisposeAsync().ConfigureAwait(false);
                }

                var notSet = HostNotSet(_primaryAtlas.Name, _primaryKey);
                _log.LogError("{Reason}", notSet);
                Report(PluginConnectionResult.Refused(notSet));
                return;
            }

            // Build AND register the new connection before tearing the old one
            // down. StopAsync fires Closed on the way out, and the handlers
            // ignore a connection that is no longer the worker's current one —
            // so the fresh connection has to be current already, or the old
            // one's close would be reported as this worker's.
            var fresh = BuildConnection(_primaryAtlas.HubUrl);
            Wire(fresh);
            _connection = fresh;

            if (old is not null)
            {
                _log.LogInformation(
                    "{Target}: {Reason}; reconnecting to {HubUrl}.",
                    TargetLabel(_primaryAtlas.Name, _primaryKey), reason ?? "replaced", _primaryAtlas.HubUrl);
                Report(PluginConnectionResult.Connecting($"Reconnecting to {_primaryAtlas.HubUrl}: {reason ?? "the connection was replaced"}."));
                try { await old.StopAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _log.LogDebug(ex, "Stopping the replaced hub connection threw; continuing."); }
                await old.DisposeAsync().ConfigureAwait(false);
            }

            // The connect loop is linked to the stopping token, so it ends on shutdown as well as
            // on the next replace, and it runs on its own task so the replace lock is released
            // without waiting for a possibly long retry ladder.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            _connectCts = linked;
            var token = linked.Token;
            _ = Task.Run(async () =>
            {
                try { await ConnectWithRetryAsync(fresh, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            });
        }
        finally
        {
            _replaceLock.Release();
        }
    }

    private void Wire(HubConnection connection)
    {
        connection.On<ConnectorRangeRequest, ConnectorRangeResponse>("GetRange", request =>
            _manager.GetRange(request));

        connection.On<IReadOnlyList<SubscriptionRequest>, IReadOnlyList<SubscriptionAck>>("Subscribe", requests =>
        {
            var acks = _manager.Subscribe(requests);
            // Track every accepted subscription (Active) so a
            // later session change can prune exactly what we registered
            // against the live subscription set on the connector side.
            foreach (var ack in acks)
                if (ack.Status is SubscriptionStatus.Active)
                    _activeSubscriptionIds.TryAdd(ack.SubscriptionId, 0);
            return acks;
        });

        connection.On<IReadOnlyList<Guid>>("Unsubscribe", ids =>
        {
            // Ids are forgotten before the manager is told, so the tracked set never lists an id
            // the manager has already dropped.
            foreach (var id in ids)
                _activeSubscriptionIds.TryRemove(id, out _);
            _manager.Unsubscribe(ids);
        });

        // A recovery that only logs would leave the connector list showing a
        // stale state, so each of these also reports.
        connection.Reconnecting += ex =>
        {
            // Every handler first checks that its connection is still current, so events from a
            // connection being torn down by a replace leave _state and the reported status alone.
            if (_connection != connection) return Task.CompletedTask;
            _state = "Reconnecting";
            _log.LogWarning(ex, "SignalR connection reconnecting to {HubUrl}", _primaryAtlas.HubUrl);
            Report(PluginConnectionResult.Connecting(ex is null
                ? "The connection to Atlas dropped; reconnecting."
                : Selravo.Core.Plugins.Abstractions.PluginFailure.Describe(ex)));
            return Task.CompletedTask;
        };

        connection.Reconnected += async connId =>
        {
            if (_connection != connection) return;
            _state = "Connected";
            _log.LogInformation("Reconnected to {HubUrl}; re-handshaking", _primaryAtlas.HubUrl);
            // CancellationToken.None is used because this event has no stopping token of its own;
            // a failure is reported as a handshake failure, not as Atlas being unreachable.
            try { await HandshakeAsync(CancellationToken.None); }
            catch (Exception ex)
            {
                _log.LogError(ex, "Re-handshake after reconnect failed");
                Report(HandshakeFailed(ex));
            }
        };

        connection.Closed += ex =>
        {
            if (_connection != connection) return Task.CompletedTask;
            _state = "Closed";
            _log.LogWarning(ex, "SignalR connection closed");
            Report(ex is null
                ? Selravo.Core.Plugins.Abstractions.PluginConnectionResult.Unreachable("The connection to Atlas closed.")
                : Classify(ex));
            return Task.CompletedTask;
        };
    }

    // Retries the initial connect with the reason-classified ladder, which
    // backs off further for a definitive refusal (credentials denied,
    // connection refused, no such host) so the log keeps saying why instead
    // of repeating a fast warning all day. A target change cancels the wait
    // through the replace in progress.
    private async Task ConnectWithRetryAsync(HubConnection connection, CancellationToken ct)
    {
        var ladder = new Selravo.Core.Plugins.Abstractions.ConnectionRetryLadder();
        string lastReason = null;
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            attempt++;
            try
            {
                _state = attempt == 1 ? "Connecting" : "Reconnecting";
                await connection.StartAsync(ct).ConfigureAwait(false);
                _state = "Connected";
                _log.LogInformation("Connected to {HubUrl} (attempt {Attempt})", _primaryAtlas.HubUrl, attempt);

                // The handshake's success or failure ends the loop either way: the connection is
                // up, and retrying the connect would not help a handshake that failed on a live
                // link.
                try { await HandshakeAsync(ct).ConfigureAwait(false); break; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Connected but the handshake failed: the Reconnected and
                    // RoutesChanged paths retry it.
                    _log.LogError(ex, "Initial handshake failed against {HubUrl}; relying on Reconnected/RoutesChanged to retry.", _primaryAtlas.HubUrl);
                    Report(HandshakeFailed(ex));
                    break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _state = "Connecting";
                var result = Classify(ex);
                // The ladder's delay depends on whether the failure is definitive, so a refusal
                // such as denied credentials backs off further than a transient drop.
                var delay = ladder.Next(result.Definitive);
                Report(result);
                // The reason goes out at Warning once per episode; a retry on
                // the same shape rides quiet at Debug.
                if (!string.Equals(lastReason, result.Reason, StringComparison.Ordinal))
                {
                    lastReason = result.Reason;
                    _log.LogWarning(
                        "Connecting to {HubUrl} failed (attempt {Attempt}); retrying in {Delay}, or at once when the target or its sign-in changes: {Reason}",
                        _primaryAtlas.HubUrl, attempt, delay, result.Reason);
                }
                else
                {
                    _log.LogDebug("Connecting to {HubUrl} failed again (attempt {Attempt}); retrying in {Delay}.", _primaryAtlas.HubUrl, attempt, delay);
                }
                // The delay observes the same token, so a replace or a changed target cuts the
                // wait short instead of waiting out the full step.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }

    // Sends the MessagePack Handshake. Registers every datasource the
    // manager currently owns. Serialized across concurrent callers (initial
    // connect, reconnected events, and routes-changed handler) to prevent overlapping Invoke("Handshake").
    private async Task HandshakeAsync(CancellationToken ct)
    {
        // The connection is read once, so a replace that swaps _connection during the handshake
        // cannot split the advertisement and the invoke across two connections.
        var connection = _connection;
        if (connection is null) return;

        var advertisement = new ConnectorAdvertisement(
            _instance.Serial,
            _instance.Name,
            _manager.Describe());

        // The advertisement is built before the wait on the lock, so a handshake that waits behind
        // another may send a route set captured before the wait; a later RoutesChanged still sends
        // a new handshake.
        await _handshakeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var response = await connection.InvokeAsync<HandshakeResponse>(
                "Handshake",
                advertisement,
                ct).ConfigureAwait(false);
            var previousSessionId = _lastAtlasSessionId;
            _lastAtlasSessionId = response.AtlasSessionId;
            _lastHandshakeAt = DateTimeOffset.UtcNow;
            Report(PluginConnectionResult.Connected);

            // A *different* AtlasSessionId means Atlas restarted since our
            // last successful handshake and starts from zero, while the
            // connector side still has subscription entries from before the
            // restart. Drop them now so the manager matches the live Atlas
            // subscription set.
            if (previousSessionId is not null && previousSessionId != response.AtlasSessionId)
            {
                // Snapshot the live ids and clear from ours before unsubscribing,
                // so a concurrent handler can't grab an id we already dispatched.
                var stale = _activeSubscriptionIds.Keys.ToArray();
                foreach (var id in stale)
                    _activeSubscriptionIds.TryRemove(id, out _);
                if (stale.Length > 0)
                {
                    _log.LogInformation(
                        "Atlas session changed ({Prev} -> {Curr}); resetting {Count} stale subscription(s).",
                        previousSessionId, response.AtlasSessionId, stale.Length);
                    try { _manager.Unsubscribe(stale); }
                    catch (Exception ex) { _log.LogWarning(ex, "ConnectorSupervisor.Unsubscribe threw during session-change reset; continuing."); }
                }
                else
                {
                    _log.LogInformation(
                        "Atlas session changed ({Prev} -> {Curr}); no live subscriptions to reset.",
                        previousSessionId, response.AtlasSessionId);
                }
            }

            _log.LogInformation(
                "Handshake succeeded for connector '{ConnectorId}' with {Count} datasource(s) (Atlas session {SessionId})",
                _instance.Serial, advertisement.Datasources.Count, response.AtlasSessionId);
        }
        finally
        {
            _handshakeLock.Release();
        }
    }

    // A handshake failing after the connect succeeded is reported as such, so
    // the status doesn't just call Atlas unreachable.
    private static Selravo.Core.Plugins.Abstractions.PluginConnectionResult HandshakeFailed(Exception ex)
        => Selravo.Core.Plugins.Abstractions.PluginConnectionResult.Unreachable(
            "Connected to Atlas, but the handshake failed: " + Selravo.Core.Plugins.Abstractions.PluginFailure.Describe(ex));

    // Fires from the manager when the route set changed. Tell Atlas about it
    // on an existing connection; if we're not connected, the next handshake
    // (initial connect or Reconnected) picks up the new state.
    private void OnRoutesChanged()
    {
        var connection = _connection;
        // Only a connection that is already Connected is re-handshaked here; any other state picks
        // up the new routes on its own next handshake.
        if (connection is null || connection.State != HubConnectionState.Connected) return;

        // Handshake is async; fire-and-forget on a background task. Failures
        // are logged – the next Reconnected will retry anyway.
        _ = Task.Run(async () =>
        {
            // CancellationToken.None is passed because this runs detached from any caller; a
            // failure leaves Atlas with the old routes until the next handshake.
            try { await HandshakeAsync(CancellationToken.None); }
            catch (Exception ex) { _log.LogError(ex, "Re-handshake after RoutesChanged failed; Atlas may have stale routes until reconnect."); }
        });
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unhooking from the manager first stops a late route change from starting a handshake on
        // a connection that is being stopped.
        _manager.RoutesChanged -= OnRoutesChanged;
        // Cancelling the connect loop before StopAsync keeps the retry ladder from starting the
        // connection again while it is being stopped.
        _connectCts?.Cancel();

        // Read once: a second stop running at the same time clears the field under this one.
        var connection = _connection;
        if (connection is not null)
        {
            try
            {
                await connection.StopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Error stopping HubConnection");
            }
            finally
            {
                // Dispose runs in finally, so the connection is released even when StopAsync
                // throws, and _connection is cleared so the status handlers ignore its later
                // events.
                await connection.DisposeAsync();
                _connection = null;
            }
        }

        await base.StopAsync(cancellationToken);
    }
    internal virtual HubConnection BuildConnection(string hubUrl)
    {
        HubConnection connection = null;
        connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, ConfigureHttpOptions)
            .AddMessagePackProtocol(opts =>
            {
                // Identical SerializerOptions to Atlas.
                opts.SerializerOptions = ConnectorMessagePackOptions.Options;
            })
            .WithAutomaticReconnect(new LadderRetryPolicy(
                Classify,
                result =>
                {
                    // The connection variable is still null while the builder runs, and a policy
                    // belonging to a replaced connection must not report over the current one, so
                    // a report only goes out when this exact connection is still current.
                    if (connection is not null && _connection == connection)
                        Report(result);
                }))
            .Build();

        // The five-minute server timeout must stay above the interval at which Atlas sends
        // keep-alives, or a quiet but healthy link would be closed as timed out.
        connection.ServerTimeout = TimeSpan.FromMinutes(5);
        return connection;
    }

    internal void ConfigureHttpOptions(Microsoft.AspNetCore.Http.Connections.Client.HttpConnectionOptions options)
    {
        // The token provider reads _tokenHandler on every call, not once when the connection is
        // built, so a handler rebuilt by a replace is used by later token requests.
        options.AccessTokenProvider = () => _tokenHandler.GetTokenAsync();
    }

    // The sign-in the Targets page stored for the atlas, re-read on every
    // token request.
    internal static ConnectionAuthResult ResolveAuth(
        IConfiguration configuration, string atlasKey, string connection)
    {
        AtlasAuthOptions auth;
        if (atlasKey is null)
        {
            // The unnamed default target (configuration bound straight onto
            // AtlasOptions): no sign-in configured.
            auth = new AtlasAuthOptions { Mode = ConnectionAuthMode.Off };
        }
        else
        {
            var authSection = configuration.GetSection("Atlases:" + atlasKey + ":config:auth");
            auth = authSection.Get<AtlasAuthOptions>() ?? new AtlasAuthOptions();
            auth.Mode = StoredMode(authSection);
        }

        return ConnectionAuthResolver.Resolve(
            auth.ToBlock(),
            PulseConnection.HostIdentity(configuration, "Connect"),
            "Connect",
            connection,
            TargetsPage);
    }

    // Quotes the connection's name or key for the log: "Atlas target
    // 'test_share'".
    internal static string TargetLabel(string name, string key)
        => "Atlas target '" + (string.IsNullOrWhiteSpace(name) ? key ?? "default" : name) + "'";

    // Automatic-reconnect policy on the same reason-classified ladder as the
    // initial connect; it reports each failed retry so a long outage says why.
    internal sealed class LadderRetryPolicy : IRetryPolicy
    {
        private readonly Func<Exception, PluginConnectionResult> _classify;
        private readonly Action<PluginConnectionResult> _report;
        private readonly Selravo.Core.Plugins.Abstractions.ConnectionRetryLadder _ladder = new();

        public LadderRetryPolicy(Func<Exception, PluginConnectionResult> classify, Action<PluginConnectionResult> report)
        {
            _classify = classify;
            _report = report;
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // A previous retry count of zero marks the start of a new outage, so the ladder
            // restarts from its first step instead of carrying over the long delays of an earlier
            // episode.
            if (retryContext.PreviousRetryCount == 0)
                _ladder.Reset();

            var result = retryContext.RetryReason is { } ex
                ? _classify(ex)
                : PluginConnectionResult.Unreachable("The connection to Atlas dropped; reconnecting.");

            // The first retry of an episode is not reported, because the Reconnecting handler has
            // already reported that drop; only later failed retries add a report.
            if (retryContext.PreviousRetryCount > 0)
                _report(result);
            return _ladder.Next(result.Definitive);
        }
    }
}

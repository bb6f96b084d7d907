namespace Selravo.Explorer.Source.Atlas;

using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Extensions.Logging;

using Selravo.Atlas.Client;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Connection;

using LogLevel = Microsoft.Extensions.Logging.LogLevel;

/// <summary>
/// Lazily builds and owns all per-source services for an Atlas source. The <see cref="IAtlasApiClient"/>, the
/// value-stream client pool, and the service capability objects are created on first use and disposed when
/// <see cref="DisposeAsync"/> is called.
/// </summary>
public sealed class AtlasSourceProvider : IAsyncDisposable
{
    /// <summary>
    /// The plugin page named in diagnostics for failures that are fixed on the Sources page.
    /// </summary>
    internal const string SourcesPage = "Sources";

    /// <summary>Default client identifier passed to the auth resolver.</summary>
    private const string DefaultClientId = "Explorer";

    private readonly string _sourceId;
    private readonly AtlasSourceDetails _details;
    private readonly ILogger<AtlasSourceProvider> _logger;
    private readonly Lazy<AtlasClientPool> _valuePool;
    private readonly Lazy<IAtlasValueStreams> _valueStreams;
    private readonly PulseClientCredentialsHandler _authHandler;
    private readonly Func<string>? _name;

    /// <summary>
    /// The connection's friendly name now, re-resolved on every read, so a name applied after this provider was
    /// registered is still used in diagnostics.
    /// </summary>
    private string CurrentLabel => Label(_sourceId, _name?.Invoke());

    /// <summary>
    /// Classifies a failure of this connection into a connection result, using its current label and token result.
    /// </summary>
    private PluginConnectionResult ConnectionResultOf(Exception failure) =>
        ToConnectionResult(failure, CurrentLabel, _authHandler.CurrentResult());

    private readonly object _gate = new();

    public AtlasSourceProvider(string sourceId, AtlasSourceDetails details, ILogger<AtlasSourceProvider> logger,
        Func<HostPulseIdentity?>? hostIdentity = null,
        IPluginConnectionReporter? connection = null,
        Func<string>? name = null)
    {
        this._sourceId = sourceId;
        this._details = details;
        this._logger = logger;
        this._name = name;

        // Pushes this source's reachability to the host's Sources UI (when not wired,
        // the reporter is the no-op).
        Connection = new LiveConnectionTracker(connection ?? NullPluginConnectionReporter.Instance, ConnectionResultOf,
            ProbeIdleAsync, log: logger);

        // Per request it resolves the connection's auth configuration, together with the host's identity when
        // one is available.
        this._authHandler = new PulseClientCredentialsHandler(
            () => ResolveAuth(this._details.Auth, hostIdentity?.Invoke(), Label(sourceId, name?.Invoke())), logger, Label(sourceId, name?.Invoke()));

        // The value-stream client pool sharing the same auth handler.
        this._valuePool = new Lazy<AtlasClientPool>(() => new AtlasClientPool(AtlasClientFactoryProvider.Create(this._details, this._authHandler)));
        this._valueStreams = new Lazy<IAtlasValueStreams>(() => new AtlasValueStreams(this._valuePool.Value, this.Connection));
    }

    /// <summary>Tracks this source's reachability for the host's Sources UI.</summary>
    public LiveConnectionTracker Connection { get; }

    /// <summary>
    /// Returns (or lazily creates) the <see cref="IAtlasApiClient"/> for this provider.
    /// </summary>
    public IAtlasApiClient GetClient()
    {
        lock (_gate)
        {
            // Under the lock, so concurrent first calls create and share a single client.
            return _client ??= AtlasApiClientFactory.Create(_details, _authHandler, _logger);
        }
    }

    /// <summary>Returns the lazily created value-stream reader for this source.</summary>
    public IAtlasValueStreams GetValueStreams() => _valueStreams.Value;

    /// <summary>
    /// Evicts and disposes the cached client (if any); the next <see cref="GetClient"/> creates a new one.
    /// </summary>
    public async Task EvictAsync()
    {
        IAtlasApiClient? toDispose;
        lock (_gate)
        {
            // The client is taken and cleared under the lock and disposed outside it, because an
            // await cannot occur inside a lock; a GetClient call that comes in meanwhile builds a
            // fresh client.
            toDispose = _client;
            _client = null;
        }

        if (toDispose is not null)
        {
            await DisposeClientAsync(toDispose);
        }
    }

    /// <summary>
    /// Probes this source's reachability through the connection tracker.
    /// </summary>
    public Task<PluginConnectionResult> ProbeConnectionAsync(
        CancellationToken ct) => Connection.ProbeAsync(ct);

    /// <summary>
    /// The idle probe: connects a throwaway client and classifies any failure.
    /// </summary>
    private async Task<PluginConnectionResult> ProbeIdleAsync(CancellationToken ct)
    {
        Exception? failure = await TryConnectAsync(ct, LogLevel.Debug).ConfigureAwait(false);
        return failure is null ? PluginConnectionResult.Connected : ConnectionResultOf(failure);
    }

    /// <summary>
    /// Tests this source's server with a throwaway, disposed client (never the cached one) and returns
    /// a verdict rendered by <see cref="ConnectionFailureClassifier"/>: connected, or a classified failure
    /// whose <see cref="PluginTestResult.Reason"/> is the end-user diagnostic.
    /// </summary>
    public async Task<PluginTestResult> TestAsync(CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Uses a throwaway client, so a test never disturbs or replaces the cached client that
        // other callers are using.
        Exception? failure = await TryConnectAsync(ct, LogLevel.Debug).ConfigureAwait(false);
        if (failure is null)
        {
            return PluginTestResult.Passed("Connected.", sw.Elapsed);
        }

        // Uses the same classification as the connection result, so the Reason of a test verdict
        // matches the diagnostic shown for the connection.
        ConnectionFailure failureView = Classify(failure, CurrentLabel, _authHandler.CurrentResult());
        return PluginTestResult.Failed(failureView.Reason, sw.Elapsed, failureView.Criterion,
            failureView.Reason, failureView.Field);
    }

    /// <summary>
    /// Connects a throwaway client, returning the failure or <c>null</c> on success and disposing the client in
    /// both cases. A load failure (<c>System.IO.FileLoadException</c>, <c>TypeLoadException</c>,
    /// <c>BadImageFormatException</c>) propagates to the caller, as does cancellation.
    /// </summary>
    private async Task<Exception?> TryConnectAsync(CancellationToken ct, LogLevel failureLevel)
    {
        try
        {
            IAtlasApiClient client = await this.ConnectThrowawayAsync(ct, failureLevel).ConfigureAwait(false);

            // Connect succeeded — release the probe connection and report success.
            await this.DisposeClientAsync(client);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller requested propagates; a timeout-style cancellation from
            // elsewhere is returned and classified as a connection failure.
            throw;
        }
        catch (Exception ex) when (ex is FileLoadException or TypeLoadException or BadImageFormatException)
        {
            // Assembly and type load failures propagate instead of being shown as an unreachable
            // server.
            throw;
        }
        catch (Exception ex)
        {
            // Returned rather than thrown: the caller classifies it.
            return ex;
        }
    }

    /// <summary>
    /// The single source of truth for classifying this connection's failures: one protocol (Atlas), this source's
    /// name as the only user-facing label, sign-in availability, and this connection's token result. The rendered
    /// connection diagnostic and the test-connection verdict both come from it so the two never diverge.
    /// </summary>
    internal static ConnectionFailure Classify(Exception failure, string label, ConnectionAuthResult? auth)
        => ConnectionFailureClassifier.Classify(failure, "Atlas", label, SourcesPage,
            auth?.SendsToken, auth?.HostSignInOff ?? false);

    /// <summary>
    /// The connection result for an Atlas failure that arrives as an exception, classified with
    /// <see cref="Classify"/>.
    /// </summary>
    internal static PluginConnectionResult ToConnectionResult(Exception failure, string label,
        ConnectionAuthResult? auth = null)
        => Classify(failure, label, auth).ToResult();

    /// <summary>
    /// Creates a new client and performs the initial connect, returning the open client. On failure the
    /// client is disposed and the exception propagates.
    /// </summary>
    private async Task<IAtlasApiClient> ConnectThrowawayAsync(CancellationToken ct, LogLevel failureLevel)
    {
        IAtlasApiClient client = AtlasApiClientFactory.Create(this._details, this._authHandler, this._logger);

        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            this._logger.LogDebug("Connected to Atlas at {Host}:{Port}.",
                this._details.Host, this._details.Port);
            return client;
        }
        catch (Exception ex)
        {
            // The probe paths pass Debug, so routine probe failures do not flood the warning log.
            this._logger.Log(failureLevel, ex, "Failed to connect to Atlas at {Host}:{Port}.",
                this._details.Host, this._details.Port);
            await this.DisposeClientAsync(client);
            throw;
        }
    }

    /// <summary>Disposes <paramref name="client"/>, logging and swallowing any cleanup failure.</summary>
    private async Task DisposeClientAsync(IAtlasApiClient client)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Error disposing Atlas client.");
        }
    }

    private IAtlasApiClient? _client;

    public async ValueTask DisposeAsync()
    {
        // Snapshot-and-null under the lock, dispose outside it, so no await happens inside the lock.
        IAtlasApiClient? clientToDispose;
        lock (_gate)
        {
            clientToDispose = _client;
            _client = null;
        }

        if (clientToDispose is not null)
        {
            await DisposeClientAsync(clientToDispose);
        }

        // The value pool exists only once it has been used.
        if (_valuePool.IsValueCreated)
        {
            // Checking IsValueCreated avoids building a pool only to dispose it.
            await _valuePool.Value.DisposeAsync().ConfigureAwait(false);
        }

        // Dispose the client-credentials handler last, after the connections that
        // use it are gone.
        _authHandler.Dispose();
    }

    /// <summary>
    /// Per-request auth resolver over THIS connection's own configuration (<paramref name="auth"/>) and the
    /// current host identity (<paramref name="host"/>). Delegates to the shared <see cref="ConnectionAuthResolver"/>
    /// with this plugin's default client ID and Sources-page repair target.
    /// </summary>
    internal static ConnectionAuthResult ResolveAuth(AtlasAuthConfig? auth, HostPulseIdentity? host,
        string connection)
    {
        ConnectionAuthBlock block = new()
        {
            Mode = (auth ?? new AtlasAuthConfig()).Mode,
            ClientId = auth?.ClientId,
            ClientSecret = auth?.ClientSecret,
            IdPHost = auth?.IdP?.Host,
            IdPPort = (int?)auth?.IdP?.Port,
            IdPUseTls = auth?.IdP?.UseTls,
        };
        var hostIdentity = host is null
            ? null
            : new PulseHostIdentity(host.Enabled, host.ClientId, host.ClientSecret, host.IdPHost, host.IdPPort, host.IdPUseTls);
        return ConnectionAuthResolver.Resolve(block, hostIdentity, DefaultClientId, connection, SourcesPage);
    }

    /// <summary>
    /// The connection's human-facing label — its name when one is configured, else its opaque id — for
    /// diagnostics and tokens.
    /// </summary>
    internal static string Label(string sourceId, string? name)
        => "Atlas source '" + (string.IsNullOrWhiteSpace(name) ? sourceId : name) + "'";
}

/*
 * Caches one Historian client per source, built lazily from the source details and handed to every
 * caller, and drops it on eviction or disposal. Health probes and tests do not touch that client.
 * Instead, they build a throwaway client, connect and authenticate it, then dispose it, turning
 * any failure into a classified result through ConnectionFailureClassifier. The
 * LiveConnectionTracker is given this class's failure mapping and idle probe as callbacks. Probe
 * clients log through a wrapper that writes each distinct error message once.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Connection;
using Selravo.Historian.Client;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Owns the lifetime of the Historian client for a single configured source. All callers on the same source
/// share one <see cref="Client"/> instance, so they all flow over a single connection rather than opening a
/// new one per concern. <see cref="EvictAsync"/> drops the cached instance when the connection dies so the
/// next caller can build a fresh one.
/// </summary>
public sealed class HistorianSourceProvider : IAsyncDisposable
{
    private readonly string _sourceId;
    private readonly HistorianSourceDetails _details;
    private readonly ILogger<HistorianSourceProvider> _logger;
    private readonly ILogger _probeLogger;
    private readonly Func<HostPulseIdentity?>? _hostIdentity;
    private readonly Func<string?>? _name;
    /// <summary>
    /// Guards only the swap of _client; disposal happens outside the lock because it is awaited.
    /// </summary>
    private readonly object _gate = new();
    private Client? _client;
    internal const string SourcesPage = "Sources";

    public HistorianSourceProvider(
        string sourceId,
        HistorianSourceDetails details,
        ILogger<HistorianSourceProvider> logger,
        Func<HostPulseIdentity?>? hostIdentity = null,
        IPluginConnectionReporter? connection = null,
        Func<string?>? name = null)
    {
        _name = name;
        _sourceId = sourceId;
        _details = details;
        _logger = logger;
        // Used only for throwaway probe clients, so repeatedly failing probes do not write the
        // same error each time.
        _probeLogger = new ErrorsOnceLogger(logger);
        _hostIdentity = hostIdentity;
        Connection = new LiveConnectionTracker(
            connection ?? NullPluginConnectionReporter.Instance,
            ConnectionResultOf,
            ProbeIdleAsync,
            log: logger);
    }

    public LiveConnectionTracker Connection { get; }

    public Client GetClient()
    {
        lock (_gate)
        {
            // Builds on the first call or after an eviction; later calls get the same instance
            // until EvictAsync or DisposeAsync clears it.
            return _client ??= BuildClient();
        }
    }

    public async Task EvictAsync()
    {
        Client? toDispose;
        lock (_gate)
        {
            // Taken and cleared in one locked step, so a concurrent GetClient either gets the old
            // client before the swap or builds a new one after it.
            toDispose = _client;
            _client = null;
        }

        if (toDispose is not null)
        {
            await DisposeClientAsync(toDispose);
        }
    }

    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken ct) => Connection.ProbeAsync(ct);

    private async Task<PluginConnectionResult> ProbeIdleAsync(CancellationToken ct)
    {
        // Idle probes log failures at Debug; the classified result carries the failure instead.
        var failure = await TryConnectAsync(ct, LogLevel.Debug);
        return failure is null ? PluginConnectionResult.Connected : ConnectionResultOf(failure);
    }

    /// <summary>Runs a throwaway connection whose outcome goes straight back to the caller.</summary>
    public async Task<PluginTestResult> TestAsync(CancellationToken ct)
    {
        // The timing covers connecting, authenticating and disposing the probe client.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var failure = await TryConnectAsync(ct, LogLevel.Debug);
        if (failure is null)
        {
            return PluginTestResult.Passed("Connected.", stopwatch.Elapsed);
        }

        var classified = Classify(failure, CurrentLabel, CurrentAuth())!;
        return PluginTestResult.Failed(classified.Reason, stopwatch.Elapsed, classified.Criterion, classified.Reason, classified.Field);
    }

    /// <summary>
    /// Opens and authenticates a short lived connection and disposes it, reporting rather than throwing.
    /// </summary>
    private async Task<Exception?> TryConnectAsync(CancellationToken ct, LogLevel failureLevel)
    {
        try
        {
            // Success means the probe client connected, authenticated and was disposed.
            var probe = await ConnectThrowawayAsync(ct, failureLevel);
            await DisposeClientAsync(probe);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller propagates instead of being reported as a connection
            // failure.
            throw;
        }
        catch (Exception failure) when (failure is System.IO.FileLoadException or TypeLoadException or BadImageFormatException)
        {
            // Type and assembly load errors are rethrown instead of being classified as an
            // unreachable Historian.
            throw;
        }
        catch (Exception failure)
        {
            // A failure that coincides with cancellation is turned into an
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            return failure;
        }
    }

    /// <summary>
    /// Classifies <paramref name="failure" /> against the source's health criterion.
    /// </summary>
    internal static ConnectionFailure? Classify(Exception failure, string label, ConnectionAuthResult? auth) =>
        ConnectionFailureClassifier.Classify(
            failure,
            "the Historian",
            label,
            SourcesPage,
            auth?.SendsToken,
            auth?.HostSignInOff ?? false);

    /// <summary>Collapses a probe outcome to connected or unreachable.</summary>
    internal static PluginConnectionResult ToConnectionResult(Exception failure, string label, ConnectionAuthResult? auth = null) =>
        Classify(failure, label, auth).ToResult();

    /// <summary>
    /// The display name is read on each use, so a renamed source shows its current name.
    /// </summary>
    private string CurrentLabel => Label(_sourceId, _name?.Invoke());

    private ConnectionAuthResult? CurrentAuth() =>
        ConnectionAuthResolver.Resolve(
            HistorianSourceAuth.ToClientAuth(_details.Auth).ToBlock(),
            HistorianSourceAuth.ToCoreIdentity(_hostIdentity?.Invoke()),
            "Explorer",
            CurrentLabel,
            SourcesPage);

    private PluginConnectionResult ConnectionResultOf(Exception failure) =>
        ToConnectionResult(failure, CurrentLabel, CurrentAuth());

    private async Task<Client> ConnectThrowawayAsync(CancellationToken ct, LogLevel failureLevel)
    {
        var client = BuildClient(_probeLogger);
        try
        {
            // The data callback does nothing, because the probe only checks connectivity.
            // Authentication is forced next, so credential problems surface here and not at first
            // use.
            await client.ConnectAsync(_ => { }, ct);
            await client.EnsureAuthenticatedAsync(ct);
            _logger.LogDebug("Connected to Historian at {Host}:{Port}.", _details.Host, _details.Port);
            return client;
        }
        catch (Exception ex)
        {
            _logger.Log(failureLevel, ex, "Failed to connect to Historian at {Host}:{Port}.", _details.Host, _details.Port);
            // The half-open probe client is disposed before the exception goes on to
            // TryConnectAsync.
            await DisposeClientAsync(client);
            throw;
        }
    }

    private Client BuildClient() => BuildClient(_logger);

    /// <summary>
    /// The host identity delegate is passed through unevaluated, so the client reads the current
    /// identity each time it invokes it.
    /// </summary>
    private Client BuildClient(ILogger logger) => new(
        new ClientConfig
        {
            Host = _details.Host,
            Port = (uint)_details.Port,
            UseTls = _details.UseTls,
            Auth = HistorianSourceAuth.ToClientAuth(_details.Auth),
        },
        _sourceId,
        logger,
        () => HistorianSourceAuth.ToCoreIdentity(_hostIdentity?.Invoke()),
        new ClientConnectionName(Label(_sourceId, _name?.Invoke()), SourcesPage));

    /// <summary>
    /// For example, id plant1 with a null or whitespace name gives "Historian source 'plant1'", and
    /// the name North gives "Historian source 'North'".
    /// </summary>
    internal static string Label(string sourceId, string? name) =>
        $"Historian source '{(string.IsNullOrWhiteSpace(name) ? sourceId : name)}'";

    private async Task DisposeClientAsync(Client client)
    {
        try
        {
            // Dispose errors are logged and swallowed, so callers of eviction and shutdown never
            // see them.
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing Historian client.");
        }
    }

    /// <summary>
    /// Releases only the cached client; Connection is left as it is.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client? toDispose;
        lock (_gate)
        {
            toDispose = _client;
            _client = null;
        }

        if (toDispose is not null)
        {
            await DisposeClientAsync(toDispose);
        }
    }

    /// <summary>
    /// Passes every entry through to the inner logger, but writes each distinct error message only once.
    /// </summary>
    private sealed class ErrorsOnceLogger(ILogger inner) : ILogger
    {
        /// <summary>
        /// Holds the formatted messages already written at Error or above, and grows with each
        /// distinct message.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _logged = new(StringComparer.Ordinal);

        public IDisposable BeginScope<TState>(TState state)
            where TState : notnull =>
            inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Levels below Error pass straight through. For Error and Critical, TryAdd succeeds
            // only on the first occurrence of a message, compared ordinally, so repeats are
            // dropped.
            if (logLevel >= LogLevel.Error && !_logged.TryAdd(formatter(state, exception), 0))
            {
                return;
            }

            inner.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}

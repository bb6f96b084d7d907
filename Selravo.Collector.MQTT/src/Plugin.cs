/*
 * Collects data from an MQTT broker: it connects with retries, subscribes to the configured
 * topics, turns each message into tag definitions and time-value-quality samples, and raises
 * TagsBuffered and DataBuffered for them. StartAsync checks the settings and calls ConnectAsync,
 * which lets only one ConnectLoopAsync run at a time; that loop builds a fresh client, wires its
 * handlers and retries every RetryInterval until the broker accepts. The connected handler
 * subscribes and reports health, the disconnected handler marks a reconnect as pending and
 * re-enters ConnectAsync, and ProbeConnectionAsync can start the same path on demand. Each message
 * is matched to a subscription by topic and decoded either as plain text or as JSON, flattened for
 * JsonSimple or decoded through value, tagname and quality fields. The JSON behind each decoded
 * event is kept in _jsonByEventArgs until its metadata and units are resolved and the events are
 * raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using MQTTnet;

using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

using static System.Text.Json.JsonElement;

namespace Selravo.Collector.MQTT;

/// <summary>
/// Provides functionality to receive MQTT messages and write them as a data source.
/// </summary>
public sealed partial class Plugin : CollectorPlugin, IConnectablePlugin
{
    /// <summary>
    /// Receives ReportHealthy or ReportUnhealthy only from the connected handler, once the
    /// subscribe request has been answered or has thrown.
    /// </summary>
    private IPluginHealthReporter _health;
    /// <summary>
    /// When null, ConnectLoopAsync builds a client from MqttClientFactory; when set, it is called
    /// once per connect loop, so each loop gets a new client.
    /// </summary>
    private Func<IMqttClient>? _clientFactory;
    private const string Component = "MQTT plugin";
    private readonly ILogger _logger;
    private readonly Settings _settings;
    /// <summary>
    /// The client of the most recent connect loop. ConnectLoopAsync publishes a new one before
    /// disposing the old, the disconnected handler compares against it to tell a replaced client
    /// from a lost one, and DisposeAsync sets it to null after disconnecting.
    /// </summary>
    private IMqttClient? _connection;
    /// <summary>
    /// Receives every connection outcome; its Last state stops ConnectLoopAsync from announcing
    /// Connecting twice, and LastOrConnecting answers probes while no client is connected.
    /// </summary>
    private readonly CollectorConnectionTracker _connectionState;
    // Token handed to StartAsync, so a probe can start a reconnect within the plugin's lifetime.
    private CancellationToken _lifetime;
    /// <summary>
    /// Set once by DisposeAsync and read by the disconnected handler, by the finally block in
    /// ConnectAsync and by probes, which can run on other threads, hence volatile.
    /// </summary>
    private volatile bool _disposed;

    // Serializes connect attempts: at most one connect loop runs at a time, so
    // several loops cannot battle over the same connection.
    private int _looping;

    // The connection was lost, so the next connect attempt begins after a pause.
    // Cleared at the start of each connect attempt.
    private int _reconnectPending;
    /// <summary>
    /// The pause before a reconnect after a lost connection, after options that cannot be built,
    /// and after each failed attempt. Init-only, so it can be set only when the plugin is created.
    /// </summary>
    internal TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Topics sent in the most recent subscribe request, rebuilt on each connect; topics containing
    /// '/#/' are left out. DisposeAsync clears it.
    /// </summary>
    private readonly List<string> _topics;
    /// <summary>
    /// Maps a received topic, without its trailing slash, to an index into Settings.Subscriptions;
    /// FindSubscription fills it on the first regex match.
    /// </summary>
    private readonly Dictionary<string, int> _topicSubscription;
    /// <summary>
    /// Samples buffered since _bufferDatetime, counted by both payload paths and reset when
    /// ProcessJsonPayload logs the rate.
    /// </summary>
    private long _bufferCount;
    private DateTime _bufferDatetime;

    /// <summary>
    /// For each event produced while decoding JSON, the element its metadata placeholders and units
    /// are read from: the root element when flattening, the containing object for structured
    /// decoding. Entries are added when an event is created and removed once BufferJsonElements has
    /// raised it.
    /// </summary>
    private readonly ConcurrentDictionary<DataBufferedEventArgs, JsonElement?> _jsonByEventArgs;
    /// <summary>
    /// Compiled regexes keyed by pattern text, shared by topic matching and the subscription
    /// filters, so each distinct pattern is compiled once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Regex> _regexCache;
    private const string HostMissing = "No broker host is configured.";
    private const string SubscriptionsMissing = "No subscriptions are configured.";

    /// <summary>
    /// The broker the plugin is configured to use, in host:port form.
    /// </summary>
    private string Broker => $"{_settings.Host}:{_settings.Port ?? 1883}";

    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="settings">The plugin settings.</param>
    /// <param name="dataPath">The path of the Data folder.</param>
    /// <param name="health">Where the plugin reports its own health.</param>
    /// <param name="connection">Where the reachability of the broker is reported. When
    /// omitted, the reports are discarded - used where no diagnostics service is present.</param>
    /// <param name="clientFactory">Creates the MQTT client. When omitted, one is built from
    /// the <c>MQTTnet</c> factory.</param>
    public Plugin(
        ILogger logger,
        Settings settings,
        string dataPath,
        IPluginHealthReporter health,
        IPluginConnectionReporter? connection = null,
        Func<IMqttClient>? clientFactory = null) : base(logger, settings, dataPath)
    {
        this._health = health;
        this._clientFactory = clientFactory;
        _logger = logger;
        _settings = settings;
        _connectionState = new CollectorConnectionTracker(connection ?? NullPluginConnectionReporter.Instance);

        _topics = new List<string>();
        _topicSubscription = new Dictionary<string, int>();

        // Local time, compared against DateTime.Now when the buffering rate is logged.
        _bufferDatetime = DateTime.Now;

        _jsonByEventArgs = new ConcurrentDictionary<DataBufferedEventArgs, JsonElement?>();
        _regexCache = new ConcurrentDictionary<string, Regex>();
    }

    #region Events
    /// <summary>
    /// Event raised when data is available to be buffered.
    /// </summary>
    public override event EventHandler<DataBufferedEventArgs>? DataBuffered;

    /// <summary>
    /// Event raised when tags are created and need to be buffered.
    /// </summary>
    public override event EventHandler<TagsCreatedEventArgs>? TagsBuffered;

    /// <inheritdoc />
    public override event EventHandler<EventArgs>? Disconnected;
    #endregion

    /// <summary>
    /// Starts the plugin.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to control plugin shutdown.</param>
    /// <returns>Task representing the asynchronous operation.</returns>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Saved before any check, so reconnects started by ProbeConnectionAsync use this token;
        // until StartAsync runs it is the default token, which never reports cancellation.
        _lifetime = cancellationToken;

        // A blank host stops start-up: it is reported as refused and no connection is attempted.
        // ProbeConnectionAsync repeats the same check with the same message.
        if (string.IsNullOrWhiteSpace(_settings.Host))
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, nameof(_settings.Host));
            _connectionState.Report(PluginConnectionResult.Refused(HostMissing));
            return Task.CompletedTask;
        }

        // A username without a password only warns; BuildConnectionOptions still sends the
        // credentials with the password as configured.
        if (!string.IsNullOrWhiteSpace(_settings.Username) && string.IsNullOrWhiteSpace(_settings.Password))
        {
            _logger.LogWarning("{Component} '{Setting}' is not configured", Component, nameof(_settings.Password));
        }

        // Without subscriptions there is nothing to receive, so start-up stops with a refused
        // report.
        if (_settings.Subscriptions == null || _settings.Subscriptions.Count == 0)
        {
            _logger.LogCritical("{Component} '{Setting}' are not configured", Component, nameof(_settings.Subscriptions));
            _connectionState.Report(PluginConnectionResult.Refused(SubscriptionsMissing));
            return Task.CompletedTask;
        }

        // Reject a metadata placeholder that names no segment.
        foreach (var subscriptionMatch in _settings.Subscriptions.Where(s => s != null))
        {
            try
            {
                // The first subscription whose Fields fail validation stops start-up; unlike the
                // checks above, no connection outcome is reported, only the critical log. Null
                // entries are skipped by the Where filter.
                MetadataPlaceholders.Validate(subscriptionMatch!.Fields, DescribeSubscription(subscriptionMatch));
            }
            catch (MetadataPlaceholderException e)
            {
                _logger.LogCritical("{Component} configuration error: {Error}", Component, e.Message);
                return Task.CompletedTask;
            }
        }

        // Not awaited: StartAsync returns a completed task while the connect loop keeps running
        // until it connects or the token is cancelled. ConnectAsync logs its own failures.
        ConnectAsync(cancellationToken).ConfigureAwait(false);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // Same configuration checks as StartAsync, so a probe reports a refusal without touching
        // the network.
        if (string.IsNullOrWhiteSpace(_settings.Host))
        {
            return Task.FromResult(PluginConnectionResult.Refused(HostMissing));
        }

        if (_settings.Subscriptions == null || _settings.Subscriptions.Count == 0)
        {
            return Task.FromResult(PluginConnectionResult.Refused(SubscriptionsMissing));
        }

        // Connected only while the current client says so; a null or disconnected client falls
        // through to the reconnect attempt.
        if (_connection is { IsConnected: true })
        {
            return Task.FromResult(PluginConnectionResult.Connected);
        }

        // The broker may be back by now. Try the same recovery the reconnect loop uses.
        if (!_disposed && !_lifetime.IsCancellationRequested)
        {
            // Fire-and-forget: ConnectAsync returns at once when a loop is already
            // running, so that loop is left to finish rather than raced.
            _ = ConnectAsync(_lifetime);
        }

        // Answers from the tracker's last outcome, passing this message for the connecting case;
        // the reconnect started above is not awaited, so its result shows only in a later probe.
        return Task.FromResult(
            _connectionState.LastOrConnecting($"Not connected to MQTT broker {Broker}; reconnecting."));
    }

    /// <summary>
    /// Disposes the plugin and disconnects from the broker.
    /// </summary>
    /// <returns>Task representing the asynchronous operation.</returns>
    public override async ValueTask DisposeAsync()
    {
        // No connect may run from here on.
        _disposed = true;

        try
        {
            if (_connection != null)
            {
                _logger.LogInformation("{Component} disconnecting ...", Component);

                var disconnectOptions = new MqttClientDisconnectOptionsBuilder()
                    .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
                    .Build();
                // The disconnected handler raised by this call sees _disposed and returns, so a
                // normal shutdown raises no Disconnected event and starts no reconnect.
                await _connection.DisconnectAsync(disconnectOptions);
                // Cleared only after DisconnectAsync returns; if it throws, the catch below logs
                // the error and the client and topic state stay as they were.
                _connection = null;
                _topics.Clear();
                _topicSubscription.Clear();

                _logger.LogInformation("{Component} disconnected", Component);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to disconnect: {Exception}", Component, ex.Message);
        }
    }

    internal async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Claims the loop flag atomically; if another call already holds it, this one returns at
        // once and the running loop, or its finally block, handles the attempt.
        if (Interlocked.CompareExchange(ref _looping, 1, 0) != 0) return;
        try
        {
            // Waiting here, after taking the claim, keeps a second loop from
            // starting during the pause.
            if (Volatile.Read(ref _reconnectPending) == 1)
            {
                // A cancelled token ends the pause with OperationCanceledException, caught below
                // as a cancelled attempt.
                await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
            }
            await ConnectLoopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{Component} connection attempt cancelled", Component);
        }
        catch (Exception e)
        {
            // Reached by failures that ConnectLoopAsync does not catch itself, such as those from
            // the client factory, from disposing the old client or from wiring handlers.
            _logger.LogError(e, "{Component} connect loop failed: {Exception}", Component, e.Message);
            _connectionState.Report(
                PluginConnectionResult.Unreachable($"The connection to MQTT broker {Broker} stopped retrying: {PluginFailure.Describe(e)}"));
        }
        finally
        {
            // The flag is released before the check below, so the ConnectAsync call it may start
            // can take the claim. Example: a connection drops just after the loop connected but
            // before this release; the handler's ConnectAsync returns at once, _reconnectPending
            // stays 1, and this block starts the reconnect.
            Volatile.Write(ref _looping, 0);

            // Reconnect when needed even if loop setup threw, so an exception
            // around connection setup does not permanently disable retries.
            if (!_disposed && !cancellationToken.IsCancellationRequested
                && Volatile.Read(ref _reconnectPending) == 1)
            {
                _ = ConnectAsync(cancellationToken);
            }
        }
    }

    private async Task ConnectLoopAsync(CancellationToken cancellationToken)
    {
        // A new client per loop, so handlers from an earlier client are never attached to it
        // twice.
        IMqttClient client = _clientFactory?.Invoke() ?? new MqttClientFactory().CreateMqttClient();

        // The new client is published before the old one is disposed, so any disconnect the old
        // client raises from here on finds client != _connection and is ignored.
        var oldConnection = _connection;
        _connection = client;
        oldConnection?.Dispose();

        // Handlers are bound to this client and token before connecting, so the connected handler
        // subscribes on the first successful connect.
        SetupEventHandlers(client, cancellationToken);

        // Announce the attempt, unless one is already reported as connecting.
        if (_connectionState.Last.State != PluginConnectionState.Connecting)
        {
            // Avoids a repeated Connecting report when the tracker already shows an attempt in
            // progress.
            _connectionState.Report(PluginConnectionResult.Connecting());
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // Cleared at the start of every attempt; a lost connection noticed later sets it
            // again, and the finally block in ConnectAsync then schedules one more loop.
            Volatile.Write(ref _reconnectPending, 0);

            PluginConnectionResult outcome;
            try
            {
                MqttClientOptions options;
                try
                {
                    // Rebuilt on every attempt; with no ClientId configured, each attempt connects
                    // under a new random GUID.
                    options = BuildConnectionOptions();
                }
                catch (Exception e)
                {
                    // Raised while the options are being built - a host that is not
                    // valid, a certificate that cannot be read, or an unrecognised store
                    // name or location. Report it as refused and try again later.
                    _logger.LogWarning(e, "{Component} cannot build the connection to {Broker}: {Exception}",
                        Component, Broker, e.Message);
                    _connectionState.Report(PluginConnectionResult.Refused(
                        $"The MQTT connection settings for {Broker} cannot be used: {PluginFailure.Describe(e)}"));

                    // Build failures are retried after the usual pause instead of ending the loop,
                    // so settings such as a certificate file are checked again on each attempt.
                    await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                _logger.LogInformation("{Component} creating connection to {Broker} ...", Component, Broker);

                // A refused handshake may surface as an exception instead of a result code; that
                // case goes to the catch below, where RefusalCode recovers the code.
                MqttClientConnectResult connectionResult = await client.ConnectAsync(options, cancellationToken).ConfigureAwait(false);

                // Connected is reported here and again by the connected handler; the loop ends,
                // leaving the client's handlers to watch for a later loss.
                if (connectionResult.ResultCode == MqttClientConnectResultCode.Success) // Success
                {
                    _connectionState.Report(PluginConnectionResult.Connected);
                    break;
                }

                _logger.LogWarning("{Component} connection to {Broker} failed: {Reason}",
                    Component, Broker, connectionResult.ResultCode);
                // A non-success code means the broker answered, so ClassifyRefusal decides between
                // refused and unreachable.
                outcome = ClassifyRefusal(connectionResult.ResultCode);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token ends the loop quietly; an
                // OperationCanceledException from another source is treated as a failed attempt by
                // the catch below.
                _logger.LogInformation("{Component} connection attempt cancelled", Component);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} connection failed: {Exception}", Component, ex.Message);
                outcome = ClassifyFailure(ex);
            }

            // Each failed attempt is reported before the pause, so probes during the wait see the
            // latest failure.
            _connectionState.Report(outcome);

            // Cancellation during this pause throws OperationCanceledException out of the loop,
            // which ConnectAsync logs as a cancelled attempt.
            await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A broker that answered the connection is reachable, and refused it deliberately: either
    /// the credentials are not accepted, or the settings contradict what the broker allows.
    /// </summary>
    private PluginConnectionResult ClassifyRefusal(MqttClientConnectResultCode code) =>
        Module.IsAuthenticationResultCode(code)
            ? PluginConnectionResult.Refused($"MQTT broker {Broker} refused the connection: {code}.")
            : PluginConnectionResult.Unreachable($"MQTT broker {Broker} did not accept the connection: {code}.");

    /// <summary>
    /// As <see cref="ClassifyRefusal(MqttClientConnectResultCode)"/>, but for a connection that
    /// failed with an exception rather than one the broker answered: the handshake was refused,
    /// or reported an authentication failure, or the broker could not be reached at all.
    /// </summary>
    private PluginConnectionResult ClassifyFailure(Exception ex)
    {
        // A code carried by the exception wins over the other checks, so a refusal thrown as an
        // exception is classified like one returned as a result code.
        if (RefusalCode(ex) is { } refusal)
        {
            return ClassifyRefusal(refusal);
        }

        // TLS rejections count as refused only when TLS is enabled; otherwise the same exception
        // falls through to unreachable.
        if (_settings.UseTls == true && TlsRejection.IsIn(ex))
        {
            return PluginConnectionResult.Refused(
                $"The TLS handshake with MQTT broker {Broker} failed: {PluginFailure.Describe(ex)}");
        }

        return PluginConnectionResult.Unreachable(
            $"Cannot reach MQTT broker {Broker}: {PluginFailure.Describe(ex)}");
    }

    /// <summary>
    /// Whether a thrown connection failure reported a refusal, with the broker's own code
    /// attached. MQTTnet carries it on a <c>ResultCode</c> or on a <c>Result</c> property,
    /// depending on the exception type.
    /// </summary>
    internal static MqttClientConnectResultCode? RefusalCode(Exception ex)
    {
        // Walks the exception and each inner exception in turn, returning the first non-success
        // code found.
        for (var e = ex; e != null; e = e.InnerException)
        {
            var type = e.GetType();

            // Looked up by property name through reflection, so any exception type exposing a
            // ResultCode of this enum type qualifies; a Success value is ignored and the search
            // goes on.
            if (type.GetProperty("ResultCode")?.GetValue(e) is MqttClientConnectResultCode resultCode
                && resultCode != MqttClientConnectResultCode.Success)
            {
                return resultCode;
            }

            if (type.GetProperty("Result")?.GetValue(e) is MqttClientConnectResult result
                && result.ResultCode != MqttClientConnectResultCode.Success)
            {
                return result.ResultCode;
            }
        }

        // No code in the chain, so the failure is not treated as a broker refusal.
        return null;
    }

    /// <summary>
    /// Assembles the broker connection options from the settings.
    /// </summary>
    internal MqttClientOptions BuildConnectionOptions() =>
        BuildConnectionOptions(_settings, _settings.ClientId ?? Guid.NewGuid().ToString());

    /// <summary>
    /// Static, so options can be built from any settings and client id. Throws on an unusable host,
    /// an unreadable certificate, a missing certificate file with no store criteria, an unknown
    /// store name or location, or no match in the store; ConnectLoopAsync reports these as refused.
    /// </summary>
    internal static MqttClientOptions BuildConnectionOptions(Settings settings, string clientId)
    {
        // Only a name that Uri.CheckHostName cannot classify is rejected, for example one
        // containing a space; whitespace is trimmed for the check, but the untrimmed host is
        // passed to WithTcpServer.
        var hostType = Uri.CheckHostName(settings.Host!.Trim());
        if (hostType == UriHostNameType.Unknown)
        {
            throw new ArgumentException(
                $"'{settings.Host}' is not a valid broker host name or address.");
        }

        // Port defaults to 1883, as in Broker.
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(
                settings.Host!,
                settings.Port ?? 1883)
            .WithClientId(clientId);

        // Credentials are sent only with a non-blank username; the password may be null.
        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            builder.WithCredentials(settings.Username, settings.Password);
        }

        if (settings.UseTls == true)
        {
            // With hostname verification disabled, the handler accepts a certificate whose only
            // policy error is a name mismatch, or any certificate when AllowInvalid is true.
            // Example: NameMismatch alone is masked to None and accepted; NameMismatch plus
            // ChainErrors leaves ChainErrors and is rejected unless AllowInvalid is set.
            var tlsOptions = new MqttClientTlsOptions
            {
                UseTls = true,
                CertificateValidationHandler = settings.DisableHostnameVerification
                    ? context => (context.SslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None
                        || settings.Certificate?.AllowInvalid == true
                    : null,
            };

            // Certificate sources are tried in order: an existing file, then a store lookup by
            // thumbprint or subject. A path that does not exist falls through to the store when a
            // thumbprint or subject is set. With neither a path nor store criteria, TLS is used
            // without a client certificate.
            if (settings.Certificate != null && !string.IsNullOrWhiteSpace(settings.Certificate.Path)
                && File.Exists(settings.Certificate.Path))
            {
                // The password may be null for an unprotected file; loading errors propagate to
                // the connect loop.
                var localCert = new X509Certificate2(settings.Certificate.Path, settings.Certificate.Password);
                tlsOptions.ClientCertificatesProvider = new DefaultMqttCertificatesProvider(new List<X509Certificate> { localCert });
                // AllowInvalid also relaxes the trust and chain checks on the broker's
                // certificate, not only the hostname check.
                tlsOptions.AllowUntrustedCertificates = settings.Certificate.AllowInvalid;
                tlsOptions.IgnoreCertificateChainErrors = settings.Certificate.AllowInvalid;
            }
            else if (settings.Certificate != null && !string.IsNullOrWhiteSpace(settings.Certificate.Path)
                && !CertificateStoreLookup.HasCriteria(settings.Certificate.Thumbprint, settings.Certificate.Subject))
            {
                // No thumbprint or subject to fall back on: refuse now and name the file,
                // rather than connecting without the client certificate.
                throw new FileNotFoundException(
                    $"Certificate file not found: {settings.Certificate.Path}", settings.Certificate.Path);
            }
            else if (settings.Certificate != null && CertificateStoreLookup.HasCriteria(
                settings.Certificate.Thumbprint, settings.Certificate.Subject))
            {
                // Store defaults to My in LocalMachine; names are parsed case-insensitively, and
                // an unknown name throws.
                var storeName = Enum.Parse<StoreName>(settings.Certificate.Store ?? "My", true);
                var storeLocation = Enum.Parse<StoreLocation>(settings.Certificate.Location ?? "LocalMachine", true);

                // Opened read-only and closed by the using declaration when this method returns.
                using var store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                var matches = CertificateStoreLookup.Find(
                    store.Certificates, settings.Certificate.Thumbprint, settings.Certificate.Subject, true);

                // No match is an error, so the client never connects without the configured
                // certificate.
                if (matches.Count == 0)
                {
                    throw new Exception(
                        $"Certificate not found in store ({CertificateStoreLookup.Describe(settings.Certificate.Thumbprint, settings.Certificate.Subject)})");
                }

                tlsOptions.ClientCertificatesProvider = new DefaultMqttCertificatesProvider(matches.Cast<X509Certificate>().ToList());
                tlsOptions.AllowUntrustedCertificates = settings.Certificate.AllowInvalid;
                tlsOptions.IgnoreCertificateChainErrors = settings.Certificate.AllowInvalid;
            }

            builder.WithTlsOptions(tlsOptions);
        }

        return builder.Build();
    }

    internal void SetupEventHandlers(IMqttClient client, CancellationToken cancellationToken)
    {
        // Exceptions from processing are logged here, and the handler always hands a completed
        // task back to the client.
        client.ApplicationMessageReceivedAsync += e =>
        {
            try
            {
                ProcessMessage(e.ApplicationMessage);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} error processing message", Component);
            }

            return Task.CompletedTask;
        };

        // Runs on every successful connect, including reconnects, and rebuilds the whole
        // subscription from the settings each time.
        client.ConnectedAsync += async e =>
        {
            _logger.LogInformation("{Component} connected to {Broker}:{Port}, subscribing ...",
                Component, _settings.Host, _settings.Port ?? 1883);

            _connectionState.Report(PluginConnectionResult.Connected);

            _topics.Clear();
            var subscribeOptionsBuilder = new MqttClientSubscribeOptionsBuilder();

            // A topic with "#" in the middle is skipped; every other topic joins the
            // request and is remembered in _topics.
            foreach (var subscriptionMatch in _settings.Subscriptions ?? [])
            {
                foreach (var topic in subscriptionMatch.Topics ?? [])
                {
                    // Matches only a '#' between slashes: 'a/#/b' is skipped with a warning, while
                    // 'a/#' is subscribed.
                    if (topic.Contains("/#/"))
                    {
                        _logger.LogWarning("{Component} topic {Topic} not supported. \"/#\" can only be used at the end of a topic.", Component, topic);
                        continue;
                    }

                    // Converted by integer value, so each settings value maps to the MQTTnet level
                    // with the same number.
                    var qosLevel = (MQTTnet.Protocol.MqttQualityOfServiceLevel)(int)subscriptionMatch.QoS;

                    subscribeOptionsBuilder.WithTopicFilter(new MqttTopicFilterBuilder()
                        .WithTopic(topic)
                        .WithQualityOfServiceLevel(qosLevel)
                        .Build());

                    _topics.Add(topic);
                }
            }

            try
            {
                // Uses the token captured when the handlers were wired, so cancelling the plugin
                // also cancels a pending subscribe.
                var result = await client.SubscribeAsync(subscribeOptionsBuilder.Build(), cancellationToken);

                // The plugin is reported unhealthy when the broker refuses any of the
                // subscriptions, naming the first one refused.
                string? refusal = null;
                foreach (var item in result.Items)
                {
                    // Codes above GrantedQoS2 are refusals; codes up to it name the QoS the broker
                    // granted.
                    if (item.ResultCode > MqttClientSubscribeResultCode.GrantedQoS2)
                    {
                        _logger.LogWarning(
                            "{Component} subscription to '{Topic}' failed: {ResultCode}",
                            Component, item.TopicFilter.Topic, item.ResultCode);
                        refusal ??=
                            $"MQTT broker {Broker} refused the subscription to '{item.TopicFilter.Topic}': {item.ResultCode}.";
                    }
                    else
                    {
                        _logger.LogInformation(
                            "{Component} subscribed to '{Topic}' (QoS granted: {ResultCode})",
                            Component, item.TopicFilter.Topic, item.ResultCode);
                    }
                }

                // Health reflects only the latest subscribe: a later connect with every topic
                // granted reports healthy again.
                if (refusal == null) _health.ReportHealthy();
                else _health.ReportUnhealthy(refusal);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} error subscribing to topics", Component);
                _health.ReportUnhealthy(
                    $"Could not subscribe to the topics on MQTT broker {Broker}: {PluginFailure.Describe(ex)}");
            }
        };

        // Ignores disconnects after disposal, after cancellation, and from any client that is no
        // longer current.
        client.DisconnectedAsync += e =>
        {
            // A connection being replaced is not a loss, so _connection may already
            // be the new client - and reconnecting from here would run two loops
            // against one connection.
            if (_disposed || cancellationToken.IsCancellationRequested || client != _connection)
            {
                return Task.CompletedTask;
            }

            // When ClientWasConnected is false the connect loop is still in charge of retrying, so
            // only a log line is written.
            if (e.ClientWasConnected) // Lost an established connection
            {
                _logger.LogWarning("{Component} disconnected unexpectedly from {Broker}:{Port} — reason: {Reason}",
                    Component, _settings.Host, _settings.Port ?? 1883, e.Reason);

                // The connection is lost, so tell the consumer.
                Disconnected?.Invoke(this, EventArgs.Empty);

                _connectionState.Report(PluginConnectionResult.Unreachable(
                    $"Lost the connection to MQTT broker {Broker}: {(e.Exception is not null ? PluginFailure.Describe(e.Exception) : $"{e.Reason}.")}"));

                // Reconnect after a pause.
                Volatile.Write(ref _reconnectPending, 1);
                _logger.LogDebug("{Component} waiting {Seconds}s before reconnecting to {Broker}",
                    Component, RetryInterval.TotalSeconds, Broker);
                // If a loop already holds the claim this returns at once, and the pending flag
                // makes that loop's finally block start the reconnect; otherwise this call waits
                // RetryInterval before connecting.
                _ = ConnectAsync(cancellationToken);
            }
            else
            {
                _logger.LogInformation("{Component} disconnected cleanly from {Broker}:{Port}",
                    Component, _settings.Host, _settings.Port ?? 1883);
            }

            return Task.CompletedTask;
        };
    }

    internal void ProcessMessage(MqttApplicationMessage message)
    {
        try
        {
            // Messages without a topic cannot be matched to a subscription and are only logged.
            if (message.Topic != null)
            {
                // Null when no configured topic pattern matches.
                var subscriptionMatch = FindSubscription(message);

                if (subscriptionMatch == null)
                {
                    _logger.LogWarning("{Component} message received for {Topic}, but no subscription definition could be matched", Component, message.Topic);
                    return;
                }

                // Simple payloads are decoded as text; every other payload type takes the JSON
                // path.
                if (subscriptionMatch.Type == Settings.Subscription.PayloadTypes.Simple)
                {
                    ProcessSimplePayload(message, subscriptionMatch);
                }
                else
                {
                    ProcessJsonPayload(message, subscriptionMatch);
                }
            }
            else
            {
                _logger.LogWarning("{Component} received a message but could not determine its topic", Component);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} received a message but could not process it: {Exception}", Component, ex.Message);
        }
    }

    internal Settings.Subscription? FindSubscription(MqttApplicationMessage message)
    {
        // One trailing slash is dropped before matching, so 'a/b/' and 'a/b' share a cache entry
        // and a match.
        var topic = message.Topic.EndsWith('/') ? message.Topic[..^1] : message.Topic;

        // A cache hit skips the regex scan; the index points into Settings.Subscriptions.
        if (_topicSubscription.TryGetValue(topic, out int index))
        {
            return _settings.Subscriptions?[index];
        }

        // Counts subscriptions, not topics, so the cached index names the subscription of the
        // first matching topic in configuration order.
        var i = 0;
        foreach (var subscriptionMatch in _settings.Subscriptions ?? [])
        {
            foreach (var definedTopic in subscriptionMatch.Topics ?? [])
            {
                var regexPattern = TopicRegex(definedTopic);

                // Compiled once per distinct pattern and reused through _regexCache.
                var regex = _regexCache.GetOrAdd(regexPattern, p => new Regex(p, RegexOptions.Compiled));
                if (regex.IsMatch(topic))
                {
                    // Only matches are cached; a topic that matches nothing is scanned again on
                    // each message.
                    _topicSubscription[topic] = i;
                    return subscriptionMatch;
                }
            }

            i++;
        }

        return null;
    }

    /// <summary>
    /// Turns a plain text payload into one tag and one sample named after the topic; any error is
    /// logged as a warning and the message is dropped.
    /// </summary>
    internal void ProcessSimplePayload(MqttApplicationMessage message, Settings.Subscription subscriptionMatch)
    {
        try
        {
            string topicName = message.Topic;

            // Example: topic 'plant/line1/temp' with delimiter '.' gives 'plant.line1.temp'; with
            // IgnoreParts ['plant'] this becomes '.line1.temp', and the trim leaves 'line1.temp'.
            string tagname = ApplyIgnoreParts(topicName.Replace("/", subscriptionMatch.TagnameDelimiter ?? "/"), subscriptionMatch.IgnoreParts, subscriptionMatch.TagnameDelimiter ?? "/");

            // The filter excludes: a tagname it matches is dropped, not kept.
            if (!string.IsNullOrWhiteSpace(subscriptionMatch.Filter))
            {
                var regex = _regexCache.GetOrAdd(subscriptionMatch.Filter, p => new Regex(p, RegexOptions.Compiled));
                if (regex.IsMatch(tagname))
                {
                    _logger.LogTrace("{Component} {Tag} excluded by subscription filter", Component, tagname);
                    return;
                }
            }

            // Simple payloads carry no timestamp fields, so the receive time in UTC is used.
            var timestamp = DateTime.UtcNow;
            var messagePayload = Encoding.UTF8.GetString(message.Payload);

            object? dataValue;
            byte quality = 192;
            Type dataType = typeof(string);

            // Parsing order decides the type: 'true' or 'False' become bool before numbers are
            // tried, then invariant-culture doubles such as '1.5e3'; anything else stays a string.
            if (bool.TryParse(messagePayload, out var boolResult))
            {
                dataValue = boolResult;
                dataType = typeof(bool);
            }
            else if (double.TryParse(messagePayload, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var doubleResult))
            {
                // NaN and Infinity parse as doubles but are stored as a null value with quality 0
                // instead of 192, keeping the double data type.
                if (double.IsNaN(doubleResult) || double.IsInfinity(doubleResult))
                {
                    _logger.LogWarning("{Component} Received NaN or Infinity for simple tag {Tag}. Storing as null with Bad quality.", Component, tagname);
                    dataValue = null;
                    quality = 0;
                }
                else
                {
                    dataValue = doubleResult;
                }

                dataType = typeof(double);
            }
            else
            {
                dataValue = messagePayload;
            }

            // Topic segments feed the metadata placeholders in Fields.
            var topicSegments = BuildTopicSegmentDictionary(topicName, subscriptionMatch.TopicDefinition);
            var resolvedFields = ReplaceMetadataPlaceholders(subscriptionMatch, topicSegments);
            // No JSON is passed, so UOMFields never resolve here and the tag of a simple payload
            // gets no UOM.
            var uomFromFields = BuildUomFromFields(subscriptionMatch, null);

            Dictionary<short, string>? uom = null;
            if (!string.IsNullOrEmpty(uomFromFields))
            {
                // Units are stored under key 1 when present, as in BufferJsonElements.
                uom = new Dictionary<short, string> { { 1, uomFromFields } };
            }

            Tag tag = new Tag()
            {
                Name = tagname,
                Fields = resolvedFields,
                DataType = dataType.FullName ?? typeof(string).FullName!,
                UOM = uom
            };

            // The tag is raised before its sample, once per message, so consumers see the
            // definition first.
            TagsBuffered?.Invoke(this, new TagsCreatedEventArgs([tag]));

            var tvq = new TVQ()
            {
                Timestamp = timestamp,
                Value = dataValue,
                Quality = quality
            };

            DataBuffered?.Invoke(this, new DataBufferedEventArgs(tagname, [tvq]));

            _logger.LogTrace("{Component} buffered {Tag} value {Value}", Component, tagname, tvq);

            // Counted for the rate log in ProcessJsonPayload.
            _bufferCount++;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} received a message but could not process it as a simple payload: {Exception}", Component, ex.Message);
        }
    }

    internal void ProcessJsonPayload(MqttApplicationMessage message, Settings.Subscription subscriptionMatch)
    {
        // The document stays open until this method returns, and the events raised by
        // BufferJsonElements below carry JsonElement values from it, so buffering has to happen
        // inside this scope.
        using var jsonPayload = ParseJson(message);
        if (jsonPayload == null)
        {
            _logger.LogWarning("{Component} received a Json message on {Topic} but could not parse it", Component, message.Topic);
            return;
        }

        // Time comes from the payload's timestamp fields, falling back to the receive time in UTC.
        var timestamp = GetTimestamp(subscriptionMatch, jsonPayload.RootElement, DateTime.UtcNow);
        var topicSegments = BuildTopicSegmentDictionary(message.Topic, subscriptionMatch.TopicDefinition);

        // The topic with slashes replaced by the delimiter, or empty when TagnameIncludesTopic is
        // false, then stripped of IgnoreParts. Example: topic 'dev/1' with default settings gives
        // 'dev/1'.
        var tagnamePrefix = ApplyIgnoreParts(TagnamePrefix(message, subscriptionMatch), subscriptionMatch.IgnoreParts, subscriptionMatch.TagnameDelimiter ?? "/");

        List<DataBufferedEventArgs> taggedTVQs;

        if (subscriptionMatch.Type == Settings.Subscription.PayloadTypes.JsonSimple)
        {
            // Every leaf becomes its own tag; path and prefix start empty and at the topic, and
            // the root is passed twice, once as the node to walk and once as the metadata source.
            taggedTVQs = FlattenJson(subscriptionMatch, jsonPayload.RootElement, jsonPayload.RootElement, "", tagnamePrefix, timestamp, topicSegments);
        }
        else if (string.IsNullOrWhiteSpace(subscriptionMatch.ValueField))
        {
            // Structured decoding needs ValueField; without it the message is dropped with a
            // warning.
            _logger.LogWarning("{Component} subscription for structured Json has no ValueField configured", Component);
            return;
        }
        else
        {
            taggedTVQs = DecodeJson(subscriptionMatch, jsonPayload.RootElement, "", tagnamePrefix, timestamp, topicSegments);
        }

        BufferJsonElements(taggedTVQs, subscriptionMatch, topicSegments);

        // Each JSON message checks the window; after more than 10 seconds the rate is logged and
        // the window restarts. Example: 5,000 samples over 12.5 s logs 400 points/second. Simple
        // payloads add to the count but do not trigger this log.
        var now = DateTime.Now;
        if ((now - _bufferDatetime).TotalSeconds > 10)
        {
            var bufferRate = _bufferCount / (now - _bufferDatetime).TotalSeconds;
            _bufferCount = 0;
            _bufferDatetime = DateTime.Now;
            _logger.LogDebug("{Component} buffering at {Rate} points/second", Component, bufferRate.ToString("0"));
        }
    }

    internal JsonDocument? ParseJson(MqttApplicationMessage message)
    {
        try
        {
            // Decoded as UTF-8 first; only JsonException is turned into a null result.
            return JsonDocument.Parse(Encoding.UTF8.GetString(message.Payload));
        }
        catch (JsonException jsonException)
        {
            _logger.LogWarning(jsonException, "{Component} received a Json message on {Topic} but could not parse it: {Exception}", Component, message.Topic, jsonException.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the first timestamp field that resolves and parses; a missing field, a parse failure
    /// or a wrong JSON kind logs a warning and moves to the next field, and the default is used
    /// when none succeeds.
    /// </summary>
    internal DateTime GetTimestamp(Settings.Subscription subscription, JsonElement jsonElement, DateTime defaultTimestampToUse)
    {
        foreach (var timestampField in subscription.TimestampFields ?? [])
        {
            if (TryGetNestedProperty(jsonElement, timestampField, out var timestampElement))
            {
                try
                {
                    switch (subscription.TimestampType)
                    {
                        case Settings.Subscription.TimestampTypes.UNIXSeconds:
                            var unixSeconds = timestampElement.GetDouble();
                            // Seconds times 10,000,000 ticks: 1.5 becomes 15,000,000 ticks, 1.5 s
                            // after the Unix epoch. Fractions below one tick are truncated by the
                            // cast.
                            long ticks = (long)(unixSeconds * 10_000_000);
                            return DateTime.UnixEpoch.AddTicks(ticks);

                        case Settings.Subscription.TimestampTypes.UNIXMilliseconds:
                            var unixMilliseconds = timestampElement.GetDouble();
                            // Milliseconds times 10,000 ticks: 1500 ms also gives 15,000,000
                            // ticks.
                            var seconds = (long)(unixMilliseconds * 10_000);
                            return DateTime.UnixEpoch.AddTicks(seconds);

                        case Settings.Subscription.TimestampTypes.String:
                        default:
                            // A non-string element makes GetString throw; the catch below logs it
                            // and the next field is tried.
                            var timestampString = timestampElement.GetString();
                            // AdjustToUniversal converts a string carrying an offset to UTC before
                            // it is returned.
                            if (DateTime.TryParse(timestampString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsedTimestamp))
                            {
                                return parsedTimestamp;
                            }
                            else
                            {
                                _logger.LogWarning("{Component} Could not parse timestamp string '{TimestampString}' from field {TimestampField}.", Component, timestampString, timestampField);
                            }

                            break;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "{Component} Error processing timestamp field {TimestampField}: {ExceptionMessage}", Component, timestampField, e.Message);
                }
            }
            else
            {
                _logger.LogWarning("{Component} Timestamp field {TimestampField} not found in JSON payload.", Component, timestampField);
            }
        }

        return defaultTimestampToUse;
    }

    /// <summary>
    /// TagnameIncludesTopic defaults to true; when it is false the prefix is empty and tagnames
    /// come only from the payload.
    /// </summary>
    internal static string TagnamePrefix(MqttApplicationMessage message, Settings.Subscription subscriptionMatch) =>
        (subscriptionMatch.TagnameIncludesTopic ?? true)
            ? (message.Topic?.Replace("/", subscriptionMatch.TagnameDelimiter ?? "/") ?? "")
            : "";

    /// <summary>
    /// Removes every occurrence of each configured ignore-part from a tagname. Each part
    /// is matched literally, and the delimiter is then trimmed from both ends of the name.
    /// </summary>
    internal static string ApplyIgnoreParts(string name, IEnumerable<string>? ignoreParts, string delimiter = "/")
    {
        if (ignoreParts == null)
        {
            return name;
        }

        foreach (var ignorePart in ignoreParts)
        {
            if (string.IsNullOrEmpty(ignorePart))
            {
                continue;
            }

            // Matched literally through Regex.Escape and removed everywhere in the name, even
            // inside longer segments: ignoring 'line' turns 'line10' into '10'.
            name = Regex.Replace(
                name,
                Regex.Escape(ignorePart),
                string.Empty);
        }

        // Trims every delimiter character from both ends, so with '.' the name '.a.b.' becomes
        // 'a.b'; doubled delimiters left inside by a removal are kept.
        return name.Trim(delimiter.ToCharArray());
    }

    /// <summary>
    /// Raises a tag definition and then the data event for each decoded sample, resolving metadata
    /// placeholders and units against the JSON stored for that event.
    /// </summary>
    internal void BufferJsonElements(List<DataBufferedEventArgs> taggedTVQs, Settings.Subscription subscriptionMatch, Dictionary<string, string> topicSegments)
    {
        foreach (var dbea in taggedTVQs)
        {
            string dataType = DeriveDataType(dbea);

            // A missing entry leaves jsonPayload null, which makes BuildUomFromFields return an
            // empty unit.
            _jsonByEventArgs.TryGetValue(dbea, out var jsonPayload);
            var resolvedFields = ReplaceMetadataPlaceholders(subscriptionMatch, topicSegments, jsonPayload);
            var uomFromFields = BuildUomFromFields(subscriptionMatch, jsonPayload);

            Dictionary<short, string>? uom = null;
            if (!string.IsNullOrEmpty(uomFromFields))
            {
                uom = new Dictionary<short, string> { { 1, uomFromFields } };
            }

            Tag tag = new Tag()
            {
                Name = dbea.Tagname,
                Fields = resolvedFields,
                DataType = dataType,
                UOM = uom
            };

            // Tag first, then its data, for each event in turn.
            TagsBuffered?.Invoke(this, new TagsCreatedEventArgs([tag]));

            DataBuffered?.Invoke(this, dbea);

            _bufferCount += dbea.TVQs.Count;

            // Removed after both events are raised, so the map holds entries only for events not
            // yet buffered.
            _jsonByEventArgs.TryRemove(dbea, out _);

            LogBufferActivity(dbea);
        }
    }

    /// <summary>
    /// Looks only at the first sample: a JSON number gives System.Double, true or false gives
    /// System.Boolean, a JSON string gives System.String; another value reports its runtime type,
    /// and a null value or no samples gives System.String.
    /// </summary>
    internal static string DeriveDataType(DataBufferedEventArgs dbea)
    {
        if (dbea.TVQs.Count == 0)
        {
            return typeof(string).FullName!;
        }

        var value = dbea.TVQs[0].Value;

        if (value is JsonElement jsonElement)
        {
            return jsonElement.ValueKind switch
            {
                JsonValueKind.Number => typeof(double).FullName!,
                JsonValueKind.True or JsonValueKind.False => typeof(bool).FullName!,
                _ => typeof(string).FullName!,
            };
        }

        return value?.GetType().FullName ?? typeof(string).FullName!;
    }

    internal void LogBufferActivity(DataBufferedEventArgs dataEvent)
    {
        // This log can be quite high volume on a busy broker, so must be trace.
        foreach (var tvq in dataEvent.TVQs)
        {
            _logger.LogTrace("{Component} buffered {Tag} value {Value}", Component, dataEvent.Tagname, tvq);
        }
    }

    /// <summary>
    /// Only arrays and objects produce tags; a scalar or null root yields nothing.
    /// </summary>
    internal List<DataBufferedEventArgs> FlattenJson(Settings.Subscription subscription, JsonElement jsonElement, JsonElement rootElement, string currentPath, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        if (jsonElement.ValueKind == JsonValueKind.Array)
        {
            return FlattenJsonArray(subscription, jsonElement, rootElement, currentPath, currentTagname, currentTimestamp, topicSegments);
        }

        if (jsonElement.ValueKind == JsonValueKind.Object)
        {
            return FlattenJsonObject(subscription, jsonElement, rootElement, currentPath, currentTagname, currentTimestamp, topicSegments);
        }

        return [];
    }

    /// <summary>
    /// Array elements keep the same path and tagname, so elements of the same shape produce events
    /// under the same tagname, one per element.
    /// </summary>
    internal List<DataBufferedEventArgs> FlattenJsonArray(Settings.Subscription subscription, JsonElement jsonElement, JsonElement rootElement, string currentPath, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        var list = new List<DataBufferedEventArgs>();

        foreach (JsonElement element in jsonElement.EnumerateArray())
        {
            list.AddRange(FlattenJson(subscription, element, rootElement, currentPath, currentTagname, currentTimestamp, topicSegments));
        }

        return list;
    }

    internal List<DataBufferedEventArgs> FlattenJsonObject(Settings.Subscription subscription, JsonElement jsonElement, JsonElement rootElement, string currentPath, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        var list = new List<DataBufferedEventArgs>();

        string tagnameDelimiter = subscription.TagnameDelimiter ?? "/";

        foreach (var childElement in jsonElement.EnumerateObject())
        {
            // Handle arrays at root level
            if (string.IsNullOrEmpty(currentPath) && childElement.Value.ValueKind == JsonValueKind.Array)
            {
                // A top-level array property adds no name segment; its elements are flattened as
                // if at the root. Example: {"items":[{"v":1}]} gives 'prefix/v', not
                // 'prefix/items/v'.
                list.AddRange(FlattenJson(subscription, childElement.Value, rootElement, "", currentTagname, currentTimestamp, topicSegments));
                continue;
            }

            // Dotted JSON paths are what TimestampFields and TagnameFields are compared with; the
            // delimiter is applied only when the tagname is built.
            string fullPath = string.IsNullOrEmpty(currentPath) ? childElement.Name : $"{currentPath}.{childElement.Name}";

            list.AddRange(ProcessChildElement(
                subscription,
                childElement,
                rootElement,
                fullPath,
                currentTagname,
                tagnameDelimiter,
                currentTimestamp,
                topicSegments
            ));
        }
        return list;
    }

    /// <summary>
    /// Recurses into objects and arrays and records scalar leaves; JSON null values match neither
    /// branch and are dropped.
    /// </summary>
    internal List<DataBufferedEventArgs> ProcessChildElement(
        Settings.Subscription subscription,
        JsonProperty childElement,
        JsonElement rootElement,
        string fullPath,
        string currentTagname,
        string tagnameDelimiter,
        DateTime timestamp,
        Dictionary<string, string> topicSegments)
    {
        var eventList = new List<DataBufferedEventArgs>();

        // Handle nested objects and arrays
        if (childElement.Value.ValueKind == JsonValueKind.Array || childElement.Value.ValueKind == JsonValueKind.Object)
        {
            // Recurse deeper
            eventList.AddRange(FlattenJson(subscription, childElement.Value, rootElement, fullPath, currentTagname, timestamp, topicSegments));
        }
        else if (IsSimpleValue(childElement.Value))
        {
            // Leaf node: record the property
            eventList.AddRange(HandleSimpleValue(subscription, childElement, rootElement, fullPath, currentTagname, tagnameDelimiter, timestamp));
        }

        return eventList;
    }

    /// <summary>
    /// JSON null, objects and arrays are not simple values.
    /// </summary>
    internal static bool IsSimpleValue(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number ||
        element.ValueKind == JsonValueKind.String ||
        element.ValueKind == JsonValueKind.True ||
        element.ValueKind == JsonValueKind.False;

    internal List<DataBufferedEventArgs> HandleSimpleValue(
        Settings.Subscription subscription,
        JsonProperty childElement,
        JsonElement rootElement,
        string fullPath,
        string baseTagname,
        string tagnameDelimiter,
        DateTime timestamp)
    {
        var eventList = new List<DataBufferedEventArgs>();

        // Example: path 'a.b' with delimiter '/' and base 'dev/1' gives 'dev/1/a/b'; an empty base
        // gives 'a/b'.
        string formattedPath = fullPath.Replace(".", tagnameDelimiter);
        string tagnameResult = string.IsNullOrEmpty(baseTagname) ? formattedPath : $"{baseTagname}{tagnameDelimiter}{formattedPath}";

        if (ShouldExcludeSimple(subscription, fullPath, tagnameResult))
        {
            return eventList;
        }

        // Leaf values stay JsonElement and are typed later by DeriveDataType; quality is always
        // 192 on this path.
        var tvq = new TVQ
        {
            Timestamp = timestamp,
            Value = childElement.Value,
            Quality = 192
        };

        var dbea = new DataBufferedEventArgs(tagnameResult, [tvq]);
        // The root element, not the leaf, is stored, so placeholders and UOM fields resolve
        // against the whole payload.
        _jsonByEventArgs.TryAdd(dbea, rootElement);
        eventList.Add(dbea);

        return eventList;
    }

    /// <summary>
    /// Timestamp and tagname fields are compared with the dotted path case-insensitively, so they
    /// never become tags themselves; the filter is matched against the final tagname.
    /// </summary>
    internal bool ShouldExcludeSimple(Settings.Subscription subscription, string fullPath, string finalTag)
    {
        // Timestamp fields
        if ((subscription.TimestampFields ?? []).Any(timestampField => timestampField.Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Tagname fields
        if ((subscription.TagnameFields ?? []).Any(tagnameField => tagnameField.Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Regex filter
        if (!string.IsNullOrWhiteSpace(subscription.Filter))
        {
            var regex = _regexCache.GetOrAdd(subscription.Filter, p => new Regex(p, RegexOptions.Compiled));
            if (regex.IsMatch(finalTag))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Array elements restart with an empty path; scalars and nulls produce nothing.
    /// </summary>
    internal List<DataBufferedEventArgs> DecodeJson(Settings.Subscription subscription, JsonElement jsonElement, string currentPath, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        if (jsonElement.ValueKind == JsonValueKind.Array)
        {
            return DecodeJsonArray(subscription, jsonElement, currentTagname, currentTimestamp, topicSegments);
        }
        if (jsonElement.ValueKind == JsonValueKind.Object)
        {
            return DecodeJsonObject(subscription, jsonElement, currentPath, currentTagname, currentTimestamp, topicSegments);
        }

        return new List<DataBufferedEventArgs>();
    }

    internal List<DataBufferedEventArgs> DecodeJsonArray(Settings.Subscription subscription, JsonElement jsonElement, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        var list = new List<DataBufferedEventArgs>();
        foreach (var element in jsonElement.EnumerateArray())
        {
            list.AddRange(DecodeJson(subscription, element, "", currentTagname, currentTimestamp, topicSegments));
        }
        return list;
    }

    /// <summary>
    /// Each object yields at most one sample of its own, named by the parent tagname plus its
    /// TagnameFields, and hands that tagname down to nested objects and arrays.
    /// </summary>
    internal List<DataBufferedEventArgs> DecodeJsonObject(Settings.Subscription subscription, JsonElement jsonElement, string currentPath, string currentTagname, DateTime currentTimestamp, Dictionary<string, string> topicSegments)
    {
        var list = new List<DataBufferedEventArgs>();

        // Example: prefix 'site', TagnameFields ['name'] and object {"name":"p1","value":3} give
        // 'site/p1'; with ValueField 'value' that object produces one sample for 'site/p1'.
        var tagnameFromFields = BuildTagnameField(subscription, jsonElement, currentTagname);
        byte quality = GetQualityOrDefault(subscription, jsonElement);

        // Process value fields
        list.AddRange(HandleValueField(subscription, jsonElement, currentPath, tagnameFromFields, currentTimestamp, quality));

        // Process child elements
        list.AddRange(HandleChildElements(subscription, jsonElement, currentPath, tagnameFromFields, currentTimestamp, topicSegments));

        return list;
    }

    internal List<DataBufferedEventArgs> HandleValueField(
        Settings.Subscription subscription,
        JsonElement jsonElement,
        string currentPath,
        string tagnameFromFields,
        DateTime timestamp,
        byte quality)
    {
        var eventList = new List<DataBufferedEventArgs>();

        // Objects without the ValueField yield no sample of their own, which is how container
        // objects are passed over.
        if (!TryGetNestedProperty(jsonElement, subscription.ValueField ?? "", out var valueElement))
        {
            return eventList;
        }

        // Skip the value when it is a timestamp or quality field, or the filter excludes the tag
        if (ShouldExcludeStructured(subscription, currentPath, tagnameFromFields))
        {
            return eventList;
        }

        var tvq = new TVQ
        {
            Timestamp = timestamp,
            Value = valueElement,
            Quality = quality
        };

        var dbea = new DataBufferedEventArgs(tagnameFromFields, [tvq]);
        // The containing object, not the root, is stored, so metadata and UOM fields resolve
        // relative to the object that held the value.
        _jsonByEventArgs.TryAdd(dbea, jsonElement);
        eventList.Add(dbea);

        return eventList;
    }

    internal bool ShouldExcludeStructured(Settings.Subscription subscription, string currentPath, string tagnameFromFields)
    {
        // Ignore timestamp fields
        foreach (var ts in subscription.TimestampFields ?? [])
        {
            // Compared case-sensitively with currentPath, a dot and ValueField; at the root
            // currentPath is empty, so the compared text starts with a dot, for example '.value'.
            if (!string.IsNullOrWhiteSpace(ts) && ts == $"{currentPath}.{subscription.ValueField}")
            {
                return true;
            }
        }
        // Ignore quality fields
        if (!string.IsNullOrWhiteSpace(subscription.QualityField) && subscription.QualityField == $"{currentPath}.{subscription.ValueField}")
        {
            return true;
        }
        // Check filter
        if (!string.IsNullOrWhiteSpace(subscription.Filter))
        {
            // The filter regex comes from the cache shared with topic matching and the flattening
            // path.
            var regex = _regexCache.GetOrAdd(subscription.Filter, p => new Regex(p, RegexOptions.Compiled));
            if (regex.IsMatch(tagnameFromFields))
            {
                return true;
            }
        }

        return false;
    }

    internal List<DataBufferedEventArgs> HandleChildElements(
        Settings.Subscription subscription,
        JsonElement jsonElement,
        string currentPath,
        string tagnameFromFields,
        DateTime timestamp,
        Dictionary<string, string> topicSegments)
    {
        var eventList = new List<DataBufferedEventArgs>();

        foreach (var childElement in jsonElement.EnumerateObject())
        {
            switch (childElement.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        // Nested objects extend the dotted path; arrays restart it empty, as
                        // DecodeJsonArray does.
                        string nestedPath = string.IsNullOrEmpty(currentPath) ? childElement.Name : $"{currentPath}.{childElement.Name}";
                        eventList.AddRange(DecodeJson(subscription, childElement.Value, nestedPath, tagnameFromFields, timestamp, topicSegments));
                        break;
                    }
                case JsonValueKind.Array:
                    eventList.AddRange(DecodeJson(subscription, childElement.Value, "", tagnameFromFields, timestamp, topicSegments));
                    break;
            }
        }

        return eventList;
    }

    /// <summary>
    /// Appends the text of each TagnameField found, in configuration order, joined by the
    /// delimiter; missing fields are skipped, and if none is found the tagname is returned
    /// unchanged.
    /// </summary>
    internal static string BuildTagnameField(Settings.Subscription subscription, JsonElement jsonElement, string currentTagname)
    {
        string delimiter = subscription.TagnameDelimiter ?? "/";
        string tagname = currentTagname;

        foreach (var tagnameField in subscription.TagnameFields ?? new List<string>())
        {
            if (TryGetNestedProperty(jsonElement, tagnameField, out var tagnameElement))
            {
                // ToString gives the raw text for numbers and the unquoted value for strings, so 7
                // and "7" both yield '7'.
                string tagValue = tagnameElement.ToString();
                tagname = string.IsNullOrWhiteSpace(tagname)
                    ? tagValue
                    : $"{tagname}{delimiter}{tagValue}";
            }
        }

        return tagname;
    }

    internal byte GetQualityOrDefault(Settings.Subscription subscription, JsonElement jsonElement)
    {
        byte quality = 192;
        if (!string.IsNullOrEmpty(subscription.QualityField) && TryGetNestedProperty(jsonElement, subscription.QualityField, out var q))
        {
            // The element's text must parse as a byte: '192' or 0 work, while '300', '-1' or
            // '192.5' fall back to 192 with a warning. An absent QualityField leaves 192 without a
            // warning.
            if (!byte.TryParse(q.ToString(), out quality))
            {
                _logger.LogWarning("{Component} subscription for structured Json found {QualityField} for QualityField, but value could not be converted to byte, defaulting quality to 192", Component, subscription.QualityField);
                quality = 192;
            }
        }

        return quality;
    }

    /// <summary>
    /// Returns the value of the last UOMField found in the payload, or an empty string when there
    /// is no JSON, no fields or no match.
    /// </summary>
    internal static string BuildUomFromFields(Settings.Subscription subscription, JsonElement? jsonPayload)
    {
        string uom = string.Empty;
        if (jsonPayload != null && subscription.UOMFields != null)
        {
            foreach (var uomField in subscription.UOMFields)
            {
                if (TryGetNestedProperty(jsonPayload.Value, uomField, out var uomElement))
                {
                    string uomVal = uomElement.ValueKind == JsonValueKind.String
                        ? uomElement.GetString() ?? string.Empty
                        : uomElement.ToString() ?? string.Empty;
                    uom = uomVal;
                }
            }
        }

        return uom;
    }

    /// <summary>
    /// Example: 'site/+/temp/#' becomes '^site/[^/]+/temp/.*$'. '+' matches one non-empty level and
    /// '#' matches anything including further slashes, but the slash before '#' stays literal, so
    /// 'site/a/temp' alone does not match.
    /// </summary>
    internal static string TopicRegex(string topic)
    {
        var regexPattern = Regex.Escape(topic);
        regexPattern = regexPattern.Replace(@"\+", "[^/]+");
        regexPattern = regexPattern.Replace(@"\#", ".*");
        regexPattern = $"^{regexPattern}$";

        return regexPattern;
    }

    /// <summary>
    /// Pairs topic levels with the names at the same position in TopicDefinition, with
    /// case-insensitive keys. Example: topic 'plant/line1/temp' with definition 'site/_/sensor'
    /// gives site=plant and sensor=temp; '_' skips a level, extra levels on either side are
    /// ignored, and a repeated name keeps the later level.
    /// </summary>
    internal static Dictionary<string, string> BuildTopicSegmentDictionary(string topic, string topicDefinition)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(topic) && !string.IsNullOrWhiteSpace(topicDefinition))
        {
            string[] split = topic.Split('/');
            string[] definitionSplit = topicDefinition.Split('/');
            for (int i = 0; i < definitionSplit.Length && i < split.Length; i++)
            {
                if (definitionSplit[i] == "_")
                {
                    continue;
                }

                dictionary[definitionSplit[i]] = split[i];
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Null Fields resolve to an empty dictionary; the description identifies the subscription to
    /// MetadataPlaceholders.
    /// </summary>
    private static Dictionary<string, string> ReplaceMetadataPlaceholders(Settings.Subscription subscription, Dictionary<string, string> topicSegments, JsonElement? json = null) =>
        MetadataPlaceholders.Replace(
            subscription.Fields ?? new Dictionary<string, string>(),
            topicSegments,
            json,
            DescribeSubscription(subscription));

    /// <summary>
    /// Example: topics ['a/#', 'b/+'] give '[a/#, b/+]'.
    /// </summary>
    internal static string DescribeSubscription(Settings.Subscription subscription) =>
        "[" + string.Join(", ", subscription.Topics ?? new List<string>()) + "]";

    /// <summary>
    /// Resolves a dot-separated path such as <c>payload.name</c> against a JSON element,
    /// descending one JSON level per segment.
    ///
    /// Returns <c>false</c> when any segment is missing or when an intermediate value
    /// is not an object, rather than throwing - a subscription's value or timestamp
    /// field may simply not be present on every message it receives.
    /// </summary>
    internal static bool TryGetNestedProperty(JsonElement jsonElement, string path, out JsonElement value) =>
        MetadataPlaceholders.TryGetNestedProperty(jsonElement, path, out value);
}

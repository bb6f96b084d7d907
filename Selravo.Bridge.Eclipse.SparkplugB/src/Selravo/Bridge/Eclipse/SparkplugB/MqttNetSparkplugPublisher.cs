using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

using MQTTnet;
using MQTTnet.Protocol;

using Org.Eclipse.Tahu.Protobuf;

using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// <see cref="ISparkplugPublisher"/> over MQTTnet acting as a Sparkplug B **Edge Node**. A live
/// connection is established on the first publish and held until disposal; an unexpected drop is
/// reported, and a failed connect rethrows so the caller can retry.
///
/// On connect the NDEATH is registered as the MQTT will BEFORE connecting, the NBIRTH is announced, and
/// a "Node Control/Rebirth" NCMD on the node command topic makes the publisher re-issue NBIRTH + every
/// DBIRTH.
/// </summary>
internal sealed class MqttNetSparkplugPublisher(
    SparkplugSession session,
    ILogger log,
    CancellationToken lifetime,
    IPluginConnectionReporter? connection = null) : ISparkplugPublisher, IAsyncDisposable
{
    private readonly MqttClientFactory _factory = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SparkplugSession _session = session;
    private readonly ILogger _log = log;
    private readonly CancellationToken _lifetime = lifetime;
    private readonly IPluginConnectionReporter _connection = connection ?? NullPluginConnectionReporter.Instance;
    private static readonly TimeSpan ProbeConnectTimeout = TimeSpan.FromSeconds(8);

    private IMqttClient? _client;
    private SparkplugConnectionSettings? _connected;
    private volatile bool _disposed;

    /// <summary>Reachability check: connect → optional sign-in → disconnect. Reuses a live connection
    /// to the same settings instead of opening a second socket.</summary>
    public async Task<PluginConnectionResult> ProbeAsync(SparkplugConnectionSettings conn, CancellationToken ct)
    {
        if (_disposed)
        {
            return PluginConnectionResult.NoResult;
        }

        var live = _client;
        // This is read without the gate, so the answer is only a snapshot. A live Edge Node
        // connection with equal settings already proves the broker is reachable.
        if (live is { IsConnected: true } && conn.Equals(_connected))
        {
            return PluginConnectionResult.Connected;
        }

        // Endpoints the classifier rejects up front never open a socket.
        var unusable = SparkplugConnectionClassifier.UnusableEndpoint(conn.Host, conn.Port);
        if (unusable is not null)
        {
            return unusable;
        }

        // Cancellation from the caller is linked in, and ProbeConnectTimeout (8 s) caps the
        // connect attempt itself.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);

        budget.CancelAfter(ProbeConnectTimeout);

        var probe = _factory.CreateMqttClient();

        try
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(conn.Host, conn.Port, AddressFamily.Unspecified) // resolution covers A and AAAA
                .WithCleanSession(true)
                .WithKeepAlivePeriod(conn.KeepAlive)
                .WithClientId($"tb-probe-{Guid.NewGuid():N}"[..21]);

            if (!string.IsNullOrEmpty(conn.Username))
            {
                options = options.WithCredentials(conn.Username, conn.Password ?? string.Empty);
            }

            if (conn.UseTls)
            {
                options = options.WithTlsOptions(o => o.UseTls(true));
            }

            try
            {
                SparkplugConnectRejectedException.ThrowIfRejected(await probe.ConnectAsync(options.Build(), budget.Token).ConfigureAwait(false));

                try
                {
                    // A failed disconnect after a successful connect still counts as reachable.
                    await probe.DisconnectAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }

                return PluginConnectionResult.Connected;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return SparkplugConnectionClassifier.Classify(ex, conn.Host, conn.Port);
            }
        }
        finally
        {
            probe.Dispose();
        }
    }

    private void Report(PluginConnectionResult result)
    {
        this._connection.Report(result);
    }

    public async Task PublishRowsAsync(
        SparkplugConnectionSettings connection, IReadOnlyList<SparkplugDeviceRow> rows, CancellationToken ct)
    {
        // An empty batch returns before the gate and never triggers a connect or a birth.
        if (rows.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Any connect or birth has to happen before BuildData, so the session's device state
            // reflects the current connection.
            await EnsureConnectedLockedAsync(connection, ct).ConfigureAwait(false);

            var messages = _session.BuildData(rows);

            await SendLockedAsync(messages, connection.Qos, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drops the session's device state while KEEPING the live Edge Node connection, so the
    /// next publish re-announces the device set without reconnecting. Nothing is sent to the broker.</summary>
    public async Task ResetDevicesAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            _session.ResetDevices();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Requires the gate. Connects (fresh clean session) and announces NBIRTH, or rebuilds the
    /// connection if the broker dropped it. The will is registered on every (re)connect (new session).</summary>
    private async Task EnsureConnectedLockedAsync(SparkplugConnectionSettings conn, CancellationToken ct)
    {
        if (_client is { IsConnected: true } && conn.Equals(_connected))
        {
            return;
        }

        // Settings changed or dropped: tear down and rebuild (new session → NBIRTH again).
        if (_client is not null)
        {
            // The old client's handler is detached first so a late NCMD on it cannot start a
            // rebirth. Its DisconnectedAsync is ignored through the ReferenceEquals check.
            _client.ApplicationMessageReceivedAsync -= OnMessageReceivedAsync;

            try
            {
                await _client.DisconnectAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            _client.Dispose();
            _client = null;
        }

        // The session has to begin the connection before the death is built. BuildNodeDeath is
        // then built from the bdSeq this connection uses, and that value is logged with the NBIRTH
        // below.
        var bdSeq = _session.BeginConnection();
        var death = _session.BuildNodeDeath();
        var client = _factory.CreateMqttClient();

        // The new client is stored before connecting, so the drop handler below recognises it as
        // current.
        _client = client;
        _connected = null;

        client.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
        client.DisconnectedAsync += args =>
        {
            // Only the client currently held in _client reports a loss. A client that was torn
            // down on purpose during a rebuild, or after disposal, stays silent. It also stays
            // silent if it never finished connecting.
            if (ReferenceEquals(_client, client) && !_disposed && args.ClientWasConnected)
            {
                var lost = SparkplugConnectionClassifier.Lost(args, conn.Host, conn.Port);

                _log.LogWarning("Sparkplug Edge Node lost its connection to {Host}:{Port}: {Reason}",
                    conn.Host, conn.Port, lost.Reason);
                Report(lost);
            }

            return Task.CompletedTask;
        };

        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(conn.Host, conn.Port, AddressFamily.Unspecified) // resolution covers A and AAAA
            .WithCleanSession(true)
            .WithKeepAlivePeriod(conn.KeepAlive)
            .WithWillTopic(death.Topic)
            .WithWillPayload(death.Payload)
            .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .WithWillRetain(false);

        // With no configured id, MQTTnet supplies its own.
        if (!string.IsNullOrEmpty(conn.ClientId))
        {
            options = options.WithClientId(conn.ClientId);
        }

        if (!string.IsNullOrEmpty(conn.Username))
        {
            options = options.WithCredentials(conn.Username, conn.Password ?? string.Empty);
        }

        if (conn.UseTls)
        {
            options = options.WithTlsOptions(o => o.UseTls(true));
        }

        try
        {
            SparkplugConnectRejectedException.ThrowIfRejected(await client.ConnectAsync(options.Build(), ct).ConfigureAwait(false));
            // _connected is committed only after the subscribe and the NBIRTH below succeed, so a
            // failure there makes the next publish rebuild the connection.

            // Subscribe to the node command topic BEFORE announcing birth so a rebirth request is not missed.
            var subscribe = new MqttTopicFilterBuilder()
                .WithTopic(_session.NodeCommandTopic)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();

            await client.SubscribeAsync(subscribe, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or ObjectDisposedException) || !ct.IsCancellationRequested)
        {
            Report(SparkplugConnectionClassifier.Classify(ex, conn.Host, conn.Port));
            throw;
        }

        Report(PluginConnectionResult.Connected);
        _log.LogInformation(
            "Sparkplug Edge Node connected to {Host}:{Port} (tls={Tls}); NBIRTH bdSeq={BdSeq}; listening on {Ncmd}.",
            conn.Host, conn.Port, conn.UseTls, bdSeq, _session.NodeCommandTopic);

        // NBIRTH goes out only after connect and subscribe have both succeeded. It uses conn.Qos,
        // while the will uses a fixed QoS.
        var birth = _session.BuildNodeBirth(DateTime.UtcNow);

        await PublishOneAsync(birth, conn.Qos, ct).ConfigureAwait(false);
        _connected = conn; // only a SUCCESSFUL connect, subscribe and birth commit the settings as the cache key
    }

    /// <summary>Handles inbound NCMDs: a "Node Control/Rebirth" request re-issues NBIRTH + every DBIRTH.</summary>
    private async Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        try
        {
            var topic = e.ApplicationMessage.Topic;

            if (!string.Equals(topic, _session.NodeCommandTopic, StringComparison.Ordinal))
            {
                return;
            }

            Payload command;

            try
            {
                // A malformed NCMD is logged and dropped. It must not fault the MQTTnet receive
                // loop.
                command = Payload.Parser.ParseFrom(e.ApplicationMessage.Payload);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Sparkplug NCMD on '{Topic}' could not be parsed; ignoring.", topic);

                return;
            }

            if (!SparkplugNodeCommand.IsRebirth(command))
            {
                return;
            }

            _log.LogInformation(
                "Sparkplug rebirth requested via NCMD on '{Topic}'; re-issuing NBIRTH + DBIRTHs.", topic);
            await RebirthAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sparkplug NCMD handling failed.");
        }
    }

    private async Task RebirthAsync()
    {
        // This waits on the plugin lifetime rather than a per-call token, because no caller token
        // exists inside the receive handler.
        await _gate.WaitAsync(_lifetime).ConfigureAwait(false);

        try
        {
            // The connection may have dropped or been disposed between the NCMD arriving and the
            // gate being acquired. In that case there is nothing to re-announce.
            if (_disposed || _client is not { IsConnected: true })
            {
                return;
            }

            var messages = _session.Rebirth(DateTime.UtcNow);

            await SendLockedAsync(
                messages, _connected?.Qos ?? SparkplugQos.AtLeastOnce, _lifetime).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendLockedAsync(
        IReadOnlyList<SparkplugMessage> messages, SparkplugQos qos, CancellationToken ct)
    {
        foreach (var message in messages)
        {
            ct.ThrowIfCancellationRequested();

            await PublishOneAsync(message, qos, ct).ConfigureAwait(false);
        }
    }

    private Task PublishOneAsync(SparkplugMessage m, SparkplugQos qos, CancellationToken ct)
    {
        var app = new MqttApplicationMessageBuilder()
            .WithTopic(m.Topic)
            .WithPayload(m.Payload)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
            .WithRetainFlag(m.Retain)
            .Build();

        // Callers hold the gate and have just connected or checked IsConnected, so _client is set
        // at this point.
        return _client!.PublishAsync(app, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Taking the gate lets an in-flight publish or rebirth finish before teardown. Setting
        // _disposed under the gate makes later callers throw or return.
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            _disposed = true;

            if (_client is not null)
            {
                _client.ApplicationMessageReceivedAsync -= OnMessageReceivedAsync;

                try
                {
                    // Clean stop: a clean disconnect suppresses the NDEATH will.
                    if (_client.IsConnected)
                    {
                        await _client.DisconnectAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                _client.Dispose();
                _client = null;
            }
        }
        finally
        {
            _gate.Release();
            // The gate is disposed right after release. Any waiter arriving later gets
            // ObjectDisposedException from WaitAsync rather than a disposed-instance check.
            _gate.Dispose();
        }
    }
}

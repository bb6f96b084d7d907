using System.Buffers;
using MQTTnet;
using MQTTnet.Protocol;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Publishes MQTT messages over one long-lived broker connection.
///
/// A serial gate guards (re)connecting. A broker that stops answering surfaces as a faulted
/// publish, so the caller can reconnect on its next attempt.
/// </summary>
internal interface IMqttPublisher : IAsyncDisposable
{
    Task PublishAsync(MqttConnectionSettings connection, IReadOnlyList<MqttMessage> messages, CancellationToken ct);
}

/// <summary>
/// Reuses one client across calls and redials only when the settings differ or the link is down.
/// Every connect and dispose runs under the single-slot gate.
/// </summary>
internal sealed class MqttNetPublisher : IMqttPublisher
{
    // The Health probe's own CONNECT/handshake budget. Independent of the inherited token,
    // which carries the overall Health ceiling.
    private static readonly TimeSpan ProbeConnectTimeout = TimeSpan.FromSeconds(8);

    private readonly ILogger _log;
    private readonly IPluginConnectionReporter _connection;
    private readonly MqttClientFactory _factory = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IMqttClient? _client;
    private MqttConnectionSettings? _connected;
    private bool _disposed;

    public MqttNetPublisher(ILogger log, IPluginConnectionReporter? connection = null)
    {
        _log = log;
        _connection = connection ?? NullPluginConnectionReporter.Instance;
    }

    public async Task<PluginConnectionResult> ProbeAsync(MqttConnectionSettings connection, CancellationToken ct)
    {
        // Skips the gate on the fast path. The check reads shared state without the lock, so it
        // can miss a concurrent redial, but it never dials.
        if (_client is { IsConnected: true } && connection.Equals(_connected))
        {
            return PluginConnectionResult.Connected;
        }
        // Pre-flight before MQTTnet can throw: an unusable endpoint shape surfaces as one
        // classified result.
        if (MqttConnectionClassifier.UnusableEndpoint(connection.Host, connection.Port) is { } unusable)
        {
            return unusable;
        }
        // A private CONNECT budget linked to the caller's token, so a broker that never answers
        // is bounded. A live caller cancellation still reports as a cancellation.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(ProbeConnectTimeout);
        try
        {
            await EnsureConnectedAsync(connection, budget.Token).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (ObjectDisposedException)
        {
            return PluginConnectionResult.NoResult;
        }
        catch (Exception ex)
        {
            return MqttConnectionClassifier.Classify(ex, connection.Host, connection.Port);
        }
    }

    public async Task PublishAsync(MqttConnectionSettings connection, IReadOnlyList<MqttMessage> messages, CancellationToken ct)
    {
        // An empty batch never opens a connection.
        if (messages.Count == 0) return;
        var client = await EnsureConnectedAsync(connection, ct).ConfigureAwait(false);
        foreach (var m in messages)
        {
            // Messages already sent stay sent when cancellation stops the loop partway.
            ct.ThrowIfCancellationRequested();
            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(m.Topic)
                .WithPayload(m.Payload)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)m.Qos)
                .WithRetainFlag(m.Retain)
                .Build();
            await client.PublishAsync(msg, ct).ConfigureAwait(false);
        }
    }

    private async Task<IMqttClient> EnsureConnectedAsync(MqttConnectionSettings conn, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked after taking the gate, because disposal sets the flag under the same gate.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_client is { IsConnected: true } && conn.Equals(_connected))
            {
                return _client;
            }
            // Settings changed or the link is down — drop the old client and dial fresh.
            if (_client is not null)
            {
                // A failed disconnect must not block the redial. The old client is disposed
                // regardless.
                try { await _client.DisconnectAsync().ConfigureAwait(false); } catch { /* best effort */ }
                _client.Dispose();
                _client = null;
            }

            var client = _factory.CreateMqttClient();
            // Stored before connecting, so a failed connect leaves a non-connected client that the
            // next call disposes and replaces.
            _client = client;
            // Surface an async transport drop (client previously connected) so the slot goes
            // back to Limited without waiting for the next publish. The handler verifies this
            // is still the live client.
            client.DisconnectedAsync += args =>
            {
                // Ignores events from replaced clients, events after disposal, and failed dials
                // that never connected. The failed-dial case is reported by the catch below
                // instead.
                if (!ReferenceEquals(_client, client) || _disposed || !args.ClientWasConnected)
                {
                    return Task.CompletedTask;
                }
                var result = MqttConnectionClassifier.Lost(args, conn.Host, conn.Port);
                _log.LogWarning("MQTT publisher lost its connection to {Host}:{Port}: {Reason}",
                    conn.Host, conn.Port, result.Reason);
                _connection.Report(result);
                return Task.CompletedTask;
            };

            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(conn.Host, conn.Port)
                .WithCleanSession(conn.CleanSession)
                .WithKeepAlivePeriod(conn.KeepAlive);
            if (!string.IsNullOrEmpty(conn.ClientId))
            {
                builder = builder.WithClientId(conn.ClientId);
            }
            if (!string.IsNullOrEmpty(conn.Username))
            {
                // A username with no password still sends credentials, using an empty password.
                builder = builder.WithCredentials(conn.Username, conn.Password ?? string.Empty);
            }
            if (conn.UseTls)
            {
                builder = builder.WithTlsOptions(o => o.UseTls());
            }

            try
            {
                MqttConnectRejectedException.ThrowIfRejected(
                    await client.ConnectAsync(builder.Build(), ct).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException || !ct.IsCancellationRequested)
            {
                // Report the failed attempt, then rethrow. A caller cancellation is not reported.
                _connection.Report(MqttConnectionClassifier.Classify(ex, conn.Host, conn.Port));
                throw;
            }
            // Recorded only after a successful connect, so a failed dial never matches the
            // fast-path equality check.
            _connected = conn;
            _connection.Report(PluginConnectionResult.Connected);
            _log.LogInformation("MQTT publisher connected to {Host}:{Port} (tls={Tls}).", conn.Host, conn.Port, conn.UseTls);
            return client;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for any in-flight connect to finish, then marks the instance disposed so later
        // calls throw ObjectDisposedException.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            if (_client is not null)
            {
                try
                {
                    if (_client.IsConnected)
                    {
                        await _client.DisconnectAsync().ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Shutdown-time disconnect is best effort.
                }
                _client.Dispose();
                _client = null;
            }
        }
        finally
        {
            _gate.Release();
            // Any waiter still queued on the gate after this point will fail.
            _gate.Dispose();
        }
    }
}

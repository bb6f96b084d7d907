/*
 * Sends batches of keyed byte-array records to Kafka through one cached Confluent producer and
 * rebuilds that producer whenever the connection settings snapshot changes. ProduceAsync holds
 * _useGate for a whole batch, then calls EnsureProducerAsync, which takes _gate to compare,
 * rebuild or return the cached producer. DisposeAsync takes both gates in the same order, so it
 * waits for any batch in flight before it flushes and disposes the producer. ApplyTls and
 * ApplySasl copy only the non-blank optional settings onto the client config.
 */
using Confluent.Kafka;

using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Production <see cref="IKafkaProducer"/> backed by Confluent.Kafka. Keeps a
/// single rebuildable producer keyed by the connection snapshot: the config is
/// frozen at ProducerBuilder.Build(), so any setting change must rebuild it.
/// </summary>
internal
sealed class ConfluentKafkaProducer (ILogger log) : IKafkaProducer, IAsyncDisposable
    {
    private readonly ILogger _log = log;
    private IProducer<string, byte[]>? _producer;
    private KafkaConnectionSettings? _connected;
    private bool _disposed;

    private
    readonly SemaphoreSlim _gate = new(1, 1);

    // Held for a whole batch, so the producer in use is not rebuilt or disposed under it.
    private
    readonly SemaphoreSlim _useGate = new(1, 1);

    /// <inheritdoc/>
    public
    async Task ProduceAsync (KafkaConnectionSettings connection, IReadOnlyList<KafkaMessage> messages, CancellationToken ct)
        {
        // An empty batch returns before any producer is built, so it never connects.
        if (messages.Count == 0) return;

        // Held across build, produce and flush, so a concurrent batch with different settings
        // cannot dispose the producer this batch is still flushing.
        await _useGate.WaitAsync(ct).ConfigureAwait(false);
        try
            {
        var producer = await EnsureProducerAsync(connection, ct).ConfigureAwait(false);
        // Produce is fire-and-forget into librdkafka's queue, so we collect
        // delivery statuses and wait for the flush to drain them, which is the
        // point after which every message has been delivered or has failed.
        var failures = new List<string>();
        // Delivery reports arrive on a librdkafka thread rather than the caller's thread, so the
        // shared list is only touched under this lock.
        var failureLock = new object();
        foreach (var message in messages)
            {
            // Records queued before a cancellation stay in the producer's queue and may still be
            // delivered.
            ct.ThrowIfCancellationRequested();
            producer.Produce(message.Topic, new Confluent.Kafka.Message<string, byte[]>
                {
                Key = message.Key,
                Value = message.Payload
                }, report =>
                {
                // Only the first five failure reasons are kept to bound the exception text; with 8
                // failures the list holds 5 and the message reads "5 or more".
                if (report.Error.IsError)
                    lock (failureLock)
                        if (failures.Count < 5)
                            failures.Add($"{report.Topic}: {report.Error.Reason}");
                });
            }

        // Flush blocks until the queue drains, so it runs on the thread pool to keep the caller's
        // thread free; a cancelled token ends the wait with an OperationCanceledException.
        await Task.Run(() => producer.Flush(ct), ct).ConfigureAwait(false);
        // After Flush returns, the delivery callbacks for this batch have run, so the list is
        // complete here.
        lock (failureLock)
            if (failures.Count > 0)
                throw new InvalidOperationException($"Kafka delivery failed for {failures.Count} or more record(s): {string.Join("; ", failures)}");
            }
        finally
            {
            // Released in finally so a delivery failure or cancellation never leaves the batch
            // gate held.
            _useGate.Release();
            }
        }

    /// <summary>
    /// Record value equality over every positional setting decides reuse, so changing even a
    /// password or a timeout forces a rebuild.
    /// </summary>
    private
    async Task<IProducer<string, byte[]>> EnsureProducerAsync (KafkaConnectionSettings conn, CancellationToken ct)
        {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
            {
            // Checked under _gate so a rebuild cannot race DisposeAsync.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // On the first call _connected is null, Equals returns false and a producer is built.
            if (_producer is not null && conn.Equals(_connected))
                return _producer;

            // Config changed (or first build). Flush and dispose the old producer
            // before building the new one.
            if (_producer is not null)
                {
                // The flush is bounded to 5 seconds and its errors are swallowed, so a broken old
                // producer cannot block the rebuild.
                try { _producer.Flush(TimeSpan.FromSeconds(5)); } catch { }
                _producer.Dispose();
                // Cleared at once so that, if the build below throws, the next call rebuilds
                // instead of returning a disposed instance.
                _producer = null;
                }

            // Unmatched compression values fall back to none and unmatched protocols to plaintext;
            // MessageTimeout is truncated to whole milliseconds, e.g. 30 s becomes 30000.
            var config = new ProducerConfig
                {
                BootstrapServers = conn.BootstrapServers,
                ClientId = conn.ClientId,
                LingerMs = conn.LingerMs,
                BatchSize = conn.BatchSize,
                CompressionType = conn.Compression switch
                    {
                    KafkaCompression.Gzip => Confluent.Kafka.CompressionType.Gzip,
                    KafkaCompression.Snappy => Confluent.Kafka.CompressionType.Snappy,
                    KafkaCompression.Lz4 => Confluent.Kafka.CompressionType.Lz4,
                    KafkaCompression.Zstd => Confluent.Kafka.CompressionType.Zstd,
                    _ => Confluent.Kafka.CompressionType.None,
                    },
                EnableIdempotence = conn.EnableIdempotence,
                MessageTimeoutMs = (int) conn.MessageTimeout.TotalMilliseconds,
                SecurityProtocol = conn.SecurityProtocol switch
                    {
                    KafkaSecurityProtocol.Ssl => Confluent.Kafka.SecurityProtocol.Ssl,
                    KafkaSecurityProtocol.SaslPlaintext => Confluent.Kafka.SecurityProtocol.SaslPlaintext,
                    KafkaSecurityProtocol.SaslSsl => Confluent.Kafka.SecurityProtocol.SaslSsl,
                    _ => Confluent.Kafka.SecurityProtocol.Plaintext,
                    },
                };

            // TLS settings are applied for every protocol, while ApplySasl returns early unless
            // the protocol uses SASL.
            ApplyTls(config, conn);
            ApplySasl(config, conn);

            // librdkafka logs go to debug level, and errors are logged as errors only when fatal,
            // otherwise as warnings.
            _producer = new ProducerBuilder<string, byte[]>(config)
                .SetLogHandler((_, m) => _log.LogDebug("librdkafka: {Message}", m.Message))
                .SetErrorHandler((_, e) =>
                {
                if (e.IsFatal)
                    _log.LogError("Kafka fatal error: {Reason}", e.Reason);
                else
                    _log.LogWarning("Kafka error: {Reason}", e.Reason);
                })
                .Build();
            // Set only after Build succeeds, so a failed build leaves no cache hit.
            _connected = conn;
            // The log lists only non-secret settings.
            _log.LogInformation("Kafka producer connected to {Servers} (security={Security}, compression={Compression}, linger={Linger}ms, idempotent={Idempotent}).",
                conn.BootstrapServers, conn.SecurityProtocol, conn.Compression, conn.LingerMs, conn.EnableIdempotence);
            return _producer;
            }
        finally
            {
            _gate.Release();
            }
        }

    /// <summary>
    /// Applies the TLS settings of <paramref name="conn"/> to a client config.
    /// </summary>
    internal static void ApplyTls (ClientConfig config, KafkaConnectionSettings conn)
        {
        // Blank or whitespace values are left unset, so the library defaults stay in force.
        if (!string.IsNullOrWhiteSpace(conn.SslCaLocation)) config.SslCaLocation = conn.SslCaLocation;
        if (!string.IsNullOrWhiteSpace(conn.SslCertificateLocation)) config.SslCertificateLocation = conn.SslCertificateLocation;
        if (!string.IsNullOrWhiteSpace(conn.SslKeyLocation)) config.SslKeyLocation = conn.SslKeyLocation;
        if (!string.IsNullOrWhiteSpace(conn.SslKeyPassword)) config.SslKeyPassword = conn.SslKeyPassword;
        // Turns off both certificate chain checks and host name matching.
        if (conn.SkipSslVerification)
            {
            config.EnableSslCertificateVerification = false;
            config.SslEndpointIdentificationAlgorithm = SslEndpointIdentificationAlgorithm.None;
            }
        }

    /// <summary>
    /// Applies the SASL settings of <paramref name="conn"/> to a client config.
    /// </summary>
    internal static void ApplySasl (ClientConfig config, KafkaConnectionSettings conn)
        {
        // SASL credentials only apply when the security protocol enables SASL.
        if (conn.SecurityProtocol is not (KafkaSecurityProtocol.SaslPlaintext or KafkaSecurityProtocol.SaslSsl))
            return;

        // Any unmatched mechanism maps to PLAIN, which also lands in the username/password branch
        // below.
        config.SaslMechanism = conn.SaslMechanism switch
            {
            KafkaSaslMechanism.ScramSha256 => Confluent.Kafka.SaslMechanism.ScramSha256,
            KafkaSaslMechanism.ScramSha512 => Confluent.Kafka.SaslMechanism.ScramSha512,
            KafkaSaslMechanism.Gssapi => Confluent.Kafka.SaslMechanism.Gssapi,
            KafkaSaslMechanism.OAuthBearer => Confluent.Kafka.SaslMechanism.OAuthBearer,
            _ => Confluent.Kafka.SaslMechanism.Plain,
            };

        switch (conn.SaslMechanism)
            {
            // Kerberos values are copied only when non-blank.
            case KafkaSaslMechanism.Gssapi:
                if (!string.IsNullOrWhiteSpace(conn.SaslKerberosServiceName)) config.SaslKerberosServiceName = conn.SaslKerberosServiceName;
                if (!string.IsNullOrWhiteSpace(conn.SaslKerberosPrincipal)) config.SaslKerberosPrincipal = conn.SaslKerberosPrincipal;
                if (!string.IsNullOrWhiteSpace(conn.SaslKerberosKeytab)) config.SaslKerberosKeytab = conn.SaslKerberosKeytab;
                break;
            case KafkaSaslMechanism.OAuthBearer:
                // OIDC client-credentials flow: instruct librdkafka to call the
                // token endpoint itself, supplying client credentials, instead of
                // requiring an application OAuthBearer token callback.
                config.SaslOauthbearerMethod = SaslOauthbearerMethod.Oidc;
                if (!string.IsNullOrWhiteSpace(conn.OauthTokenEndpointUrl)) config.SaslOauthbearerTokenEndpointUrl = conn.OauthTokenEndpointUrl;
                if (!string.IsNullOrWhiteSpace(conn.OauthClientId)) config.SaslOauthbearerClientId = conn.OauthClientId;
                if (!string.IsNullOrWhiteSpace(conn.OauthClientSecret)) config.SaslOauthbearerClientSecret = conn.OauthClientSecret;
                if (!string.IsNullOrWhiteSpace(conn.OauthScope)) config.SaslOauthbearerScope = conn.OauthScope;
                if (!string.IsNullOrWhiteSpace(conn.OauthExtensions)) config.SaslOauthbearerExtensions = conn.OauthExtensions;
                break;
            // Unlike the other branches, username and password are assigned without a blank check,
            // so null values are copied as they are.
            default:
                // PLAIN / SCRAM-SHA-256 / SCRAM-SHA-512 all authenticate with
                // username/password.
                config.SaslUsername = conn.SaslUsername;
                config.SaslPassword = conn.SaslPassword;
                break;
            }
        }

    /// <inheritdoc/>
    public
    async ValueTask DisposeAsync ()
        {
        // Same order as ProduceAsync, _useGate then _gate, so the two cannot deadlock; with no
        // token this waits for any batch in flight to finish.
        await _useGate.WaitAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
            {
            // Set under the gate, so a rebuild waiting on _gate sees it and throws
            // ObjectDisposedException.
            _disposed = true;
            if (_producer is not null)
                {
                // Gives queued records up to 10 seconds to deliver, ignoring flush errors.
                try { _producer.Flush(TimeSpan.FromSeconds(10)); } catch { }
                _producer.Dispose();
                _producer = null;
                }
            }
        finally
            {
            _gate.Release();
            // Each gate is released before it is disposed; later waits on a disposed gate throw
            // ObjectDisposedException.
            _gate.Dispose();
            _useGate.Release();
            _useGate.Dispose();
            }
        }
    }

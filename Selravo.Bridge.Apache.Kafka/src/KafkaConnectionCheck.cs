using Confluent.Kafka;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Tests a Kafka connection without producing or consuming anything. An
/// <see cref="AdminClient"/> is the lightest Kafka operation that is still a real
/// broker round trip, and it picks up the same security settings the producer is
/// built from, so what it proves is what the producer will use.
/// </summary>
internal static class KafkaConnectionCheck
{
    /// <summary>How long one broker-list fetch may take.</summary>
    public static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Builds the admin client's configuration from the shared settings.</summary>
    public static AdminClientConfig AdminConfig(KafkaConnectionSettings conn)
    {
        var config = new AdminClientConfig
        {
            BootstrapServers = conn.BootstrapServers,
            ClientId = conn.ClientId,
            SecurityProtocol = conn.SecurityProtocol switch
            {
                KafkaSecurityProtocol.Ssl => SecurityProtocol.Ssl,
                KafkaSecurityProtocol.SaslPlaintext => SecurityProtocol.SaslPlaintext,
                KafkaSecurityProtocol.SaslSsl => SecurityProtocol.SaslSsl,
                _ => SecurityProtocol.Plaintext,
            },
        };

        // The producer is built with these same two helpers, so the admin client negotiates TLS
        // and SASL exactly as the producer will.
        ConfluentKafkaProducer.ApplyTls(config, conn);
        ConfluentKafkaProducer.ApplySasl(config, conn);
        return config;
    }

    /// <summary>Tests reachability with the producer's security settings.</summary>
    public static async Task<PluginConnectionResult> CheckAsync(
        KafkaConnectionSettings conn, CancellationToken ct, TimeSpan? timeout = null)
    {
        // A blank broker list is reported as refused without building a client, because there is
        // no broker to try.
        if (string.IsNullOrWhiteSpace(conn.BootstrapServers))
            return PluginConnectionResult.Refused("The Kafka BootstrapServers setting is blank.");

        // Authentication and TLS failures arrive from the client's own background
        // thread, not from the call that triggers them. Capture the refusal as it
        // happens and answer with it directly.
        Error? refusal = null;

        IAdminClient admin;
        try
        {
            // The builder rejects malformed settings here. That is a settings problem, so it is
            // reported as refused rather than unreachable.
            admin = new AdminClientBuilder(AdminConfig(conn))
                .SetErrorHandler((_, e) =>
                {
                    // Only refusal codes are kept, and a later one overwrites an earlier one.
                    // Transport errors are left for the thrown exception to report.
                    if (IsRefusal(e.Code))
                        refusal = e;
                })
                .Build();
        }
        catch (Exception ex)
        {
            return PluginConnectionResult.Refused("The Kafka settings cannot be used: " + PluginFailure.Describe(ex));
        }

        try
        {
            using (admin)
            {
                var metadataTimeout = timeout ?? MetadataTimeout;
                // GetMetadata blocks, so it runs on the thread pool. The token only stops the task
                // from starting. Once it is running, the fetch lasts until the timeout, which is 8
                // seconds by default.
                await Task.Run(() => admin.GetMetadata(metadataTimeout), ct).ConfigureAwait(false);
                return PluginConnectionResult.Connected;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. Any other cancellation is classified
            // like an ordinary failure.
            throw;
        }
        catch (Exception ex)
        {
            return Classify(ex, conn.BootstrapServers, refusal);
        }
    }

    /// <summary>
    /// Sorts a failure into "Refused" and "Unreachable".
    /// </summary>
    internal static PluginConnectionResult Classify(Exception ex, string bootstrapServers,
        Error? refusal = null)
    {
        // A refusal captured by the error handler takes precedence over the exception.
        if (refusal is { } captured)
            return Refused(captured, bootstrapServers);

        // The order matters: first the captured refusal, then a refusal code in the exception
        // tree, then a TLS rejection, and only then unreachable. This keeps a credential problem
        // from being reported as a network one.
        var broker = FindRefusal(ex);
        if (broker is not null)
            return Refused(broker, bootstrapServers);

        var tls = TlsRejection.Find(ex);
        if (tls is not null)
            return PluginConnectionResult.Refused(
                $"Kafka cluster {bootstrapServers} rejected the TLS handshake: {TlsRejection.Describe(ex, tls)}");

        return PluginConnectionResult.Unreachable(
            $"Cannot reach Kafka cluster {bootstrapServers}: {Describe(ex)}");
    }

    /// <summary>Turns a broker refusal into a diagnostic that names the cluster.</summary>
    private static PluginConnectionResult Refused(Error error, string bootstrapServers) =>
        error.Code == ErrorCode.Local_Ssl
            ? PluginConnectionResult.Refused(
                $"Kafka cluster {bootstrapServers} rejected the TLS handshake: {PluginFailure.Clean(error.Reason)}")
            : PluginConnectionResult.Refused(
                $"Kafka cluster {bootstrapServers} refused the credentials: {PluginFailure.Clean(error.Reason)}");

    /// <summary>Walks the failure looking for a broker refusal, where the runtime names it.</summary>
    private static Error? FindRefusal(Exception ex)
    {
        // An explicit stack walks aggregate branches and inner-exception chains without recursion.
        // The first refusal popped wins.
        var stack = new Stack<Exception>();
        stack.Push(ex);

        while (stack.Count > 0)
        {
            var current = stack.Pop();

            if (current is KafkaException kafka && IsRefusal(kafka.Error.Code))
                return kafka.Error;

            if (current is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    stack.Push(inner);
            else if (current.InnerException is { } inner)
                stack.Push(inner);
        }

        return null;
    }

    private static string Describe(Exception ex)
    {
        if (ex is KafkaException kafka)
            return $"{kafka.Error.Code}: {PluginFailure.Clean(kafka.Error.Reason)}";
        return PluginFailure.Describe(ex);
    }

    /// <summary>
    /// Local_Ssl counts as a refusal, and Refused words it as a TLS handshake failure rather than
    /// bad credentials.
    /// </summary>
    private static bool IsRefusal(ErrorCode code) => code is
        ErrorCode.Local_Ssl or
        ErrorCode.Local_Authentication or
        ErrorCode.ClusterAuthorizationFailed or
        ErrorCode.SaslAuthenticationFailed;
}

/*
 * Registers the MQTT egress type with the bridge host by supplying descriptive metadata, a
 * connection test and a factory for running instances. TestAsync and Create both bind
 * MqttEgressOptions from the context section through Bind. TestAsync then opens a throwaway
 * MQTTnet client, connects, disconnects and turns the outcome into a PluginTestResult.
 * ClassifyConnectFailure sorts connect failures into TLS, authentication or reachability stages,
 * using the same refusal result codes as MqttConnectionClassifier. Create hands the bound options
 * to a new MqttEgressInstance.
 */
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Plugin module for the MQTT egress target. The top-level options are the broker connection;
/// each subscription is an <see cref="MqttEgressSubscriptionOptions"/> supplied individually.
/// </summary>
public sealed class MqttEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    /// <inheritdoc/>
    public string TypeName => "MQTT";

    /// <inheritdoc/>
    public string DisplayName => "MQTT Broker";

    /// <inheritdoc/>
    public string Description => "Egress Atlas values to an MQTT broker. One instance per broker connection; each subscription publishes one message per decoded row to a configurable topic.";

    /// <inheritdoc/>
    public string Category => "Message Broker";

    /// <inheritdoc/>
    public Type SubscriptionType => typeof(MqttEgressSubscriptionOptions);

    /// <summary>Probes the broker connection with a bounded connect/disconnect.</summary>
    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);

    /// <summary>
    /// TestAsync and Create share this method, so the test and the running instance read the
    /// section in the same way.
    /// </summary>
    private static MqttEgressOptions Bind(IBridgePluginContext context)
        => PluginSettings.BindSettings<MqttEgressOptions>(context.Section);

    /// <summary>
    /// Connect exceptions come back as a failed PluginTestResult rather than being thrown, and the
    /// using declaration disposes the client on every exit path.
    /// </summary>
    private static async Task<PluginTestResult> ProbeAsync(MqttEgressOptions opts, CancellationToken cancellationToken)
    {
        // The stopwatch starts before the client is built, so the elapsed time covers client
        // creation as well as the connect.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var factory = new MQTTnet.MqttClientFactory();
        using var client = factory.CreateMqttClient();
        var builder = new MQTTnet.MqttClientOptionsBuilder()
            .WithTcpServer(opts.Host, opts.Port)
            .WithCleanSession(true)
            .WithKeepAlivePeriod(opts.KeepAlive);
        // A fresh identifier, selravo-bridge-probe- followed by 32 hex digits (the N format has no
        // hyphens), keeps the test from reusing the configured ClientId. Under MQTT, a second
        // connection with the same identifier takes over the existing one.
        builder = builder.WithClientId($"selravo-bridge-probe-{Guid.NewGuid():N}");
        // Credentials are sent only when Username is non-empty, and a null Password becomes an
        // empty string.
        if (!string.IsNullOrEmpty(opts.Username))
        {
            builder = builder.WithCredentials(opts.Username, opts.Password ?? string.Empty);
        }

        if (opts.UseTls)
        {
            builder = builder.WithTlsOptions(o => o.UseTls());
        }

        try
        {
            // A connect result that the broker rejected is raised as MqttConnectRejectedException,
            // so it reaches ClassifyConnectFailure through the general catch below.
            MqttConnectRejectedException.ThrowIfRejected(
                await client.ConnectAsync(builder.Build(), cancellationToken).ConfigureAwait(false));
            // The Passed result, including sw.Elapsed, is evaluated before the finally block runs,
            // so the time spent disconnecting is not counted.
            try
            {
                return PluginTestResult.Passed(
                    $"Connected to MQTT broker {opts.Host}:{opts.Port} (tls={opts.UseTls}).",
                    sw.Elapsed);
            }
            finally
            {
                // Disconnect errors are swallowed so that they cannot replace the passed result.
                try
                {
                    await client.DisconnectAsync(
                            new MQTTnet.MqttClientDisconnectOptionsBuilder().Build(),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort disconnect on teardown; the probe has already proven the connect.
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This clause runs only when the connect was cancelled while the caller's token was
            // not, which means a timeout inside the client. A cancellation by the caller skips
            // this clause and is handled by the general catch below.
            return PluginTestResult.Failed(
                $"Connecting to {opts.Host}:{opts.Port} timed out.",
                sw.Elapsed,
                "Broker reachable",
                "No response within the connect timeout.");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a single PluginTestError whose stage comes from
            // ClassifyConnectFailure.
            return PluginTestResult.Failed(
                $"Could not connect to MQTT broker {opts.Host}:{opts.Port}.",
                sw.Elapsed,
                [ClassifyConnectFailure(ex)]);
        }
    }

    /// <summary>Maps a connect failure to a <see cref="PluginTestError"/> stage.</summary>
    internal static PluginTestError ClassifyConnectFailure(Exception exception)
    {
        // This check comes first, so a TLS rejection that TlsRejection.Find locates takes priority
        // over the result-code and fallback branches.
        if (TlsRejection.Find(exception) is { } tlsFailure)
        {
            return new PluginTestError("TLS handshake", TlsRejection.Describe(exception, tlsFailure));
        }

        if (exception is MqttConnectRejectedException connecting)
        {
            var resultCode = connecting.ResultCode;
            // The five listed codes match MqttConnectionClassifier.IsRefusal and map to the
            // Authentication stage. For example, BadUserNameOrPassword gives Authentication, while
            // ServerUnavailable falls through to Broker reachable.
            return resultCode switch
            {
                MQTTnet.MqttClientConnectResultCode.ClientIdentifierNotValid or
                MQTTnet.MqttClientConnectResultCode.BadUserNameOrPassword or
                MQTTnet.MqttClientConnectResultCode.NotAuthorized or
                MQTTnet.MqttClientConnectResultCode.Banned or
                MQTTnet.MqttClientConnectResultCode.BadAuthenticationMethod
                    => new PluginTestError("Authentication", resultCode.ToString()),
                _ => new PluginTestError("Broker reachable", resultCode.ToString()),
            };
        }

        // Any remaining exception counts as a reachability failure, and only its own Message is
        // kept, not the message of any inner exception.
        return new PluginTestError("Broker reachable", exception.Message);
    }

    /// <inheritdoc/>
    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // The logger uses the MqttEgressInstance category, and the instance subscribes to later
        // configuration changes on its own.
        var opts = Bind(context);
        var log = context.LoggerFactory.CreateLogger<MqttEgressInstance>();
        return new MqttEgressInstance(context, opts, log);
    }
}

namespace Selravo.Bridge.Eclipse.SparkplugB;

using MQTTnet;
using Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Classifies an MQTTnet failure as a connection verdict, with the distinction the plugin
/// connection-test page depends on:
///
/// <list type="bullet">
///   <item><description>
///     The broker is <b>unreachable</b> if nothing answers, or it answered without refusing:
///     DNS failure, connection refused, timeout, a closed socket, an unavailable server. These
///     are the ordinary deployment-order cases (broker not up yet) and must stay retryable.
///   </description></item>
///   <item><description>
///     The broker <b>refuses</b> if it answered and said no: a rejected TLS handshake, a CONNACK
///     that rejects the client's identity or credentials, or a DISCONNECT for the same reasons.
///     Retrying will not change the answer, so this verdict is sticky.
///   </description></item>
/// </list>
///
/// MQTTnet's failures are read structurally (the <c>ResultCode</c> / <c>Reason</c> properties),
/// never by their display text.
/// </summary>
internal static class SparkplugConnectionClassifier
{
    /// <summary>
    /// A definitive <c>Refused</c> verdict if the endpoint is one that no later retry could make
    /// usable — a blank Host, or a Port outside the TCP range. No dial is needed to condemn either.
    /// </summary>
    /// <returns><c>null</c> when the endpoint is plausible and a dial should be attempted.</returns>
    public static PluginConnectionResult? UnusableEndpoint(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return PluginConnectionResult.Refused("The Sparkplug broker Host is blank.");
        }

        if (port is < 1 or > 65535)
        {
            return PluginConnectionResult.Refused(
                $"The Sparkplug broker Port {port} is not a valid TCP port.");
        }

        return null;
    }

    /// <summary>
    /// Classifies a connect or publish failure. A rejected TLS handshake and a CONNACK refusal
    /// are <c>Refused</c>; a timeout, any other CONNACK result and any other failure are
    /// <c>Unreachable</c>.
    /// </summary>
    /// <param name="exception">The connect or publish failure MQTTnet raised.</param>
    /// <param name="host">The configured Sparkplug broker host.</param>
    /// <param name="port">The configured broker port.</param>
    public static PluginConnectionResult Classify(Exception exception, string host, int port)
    {
        string endpoint = $"{host}:{port}";

        // The TLS check runs first because a rejected handshake may surface wrapped inside a
        // connecting failure that would otherwise be read as a CONNACK result.
        Exception? tlsFailure = TlsRejection.Find(exception);
        if (tlsFailure is not null)
        {
            return PluginConnectionResult.Refused(
                $"The TLS handshake with Sparkplug broker {endpoint} was rejected: {TlsRejection.Describe(exception, tlsFailure)}");
        }

        if (exception is SparkplugConnectRejectedException connectFailure)
        {
            // Only identity and credential results are refused; any other result code, such as
            // server unavailable, stays retryable.
            if (!IsRefusal(connectFailure.ResultCode))
            {
                return PluginConnectionResult.Unreachable(
                    $"Sparkplug broker {endpoint} is not accepting connections: {connectFailure.ResultCode}.");
            }

            return PluginConnectionResult.Refused(
                $"Sparkplug broker {endpoint} refused the connection: {connectFailure.ResultCode}.");
        }

        // Checked after the MQTTnet type so a cancellation is reported as a timeout rather than an
        // unreachable host with generic text.
        if (exception is OperationCanceledException)
        {
            return PluginConnectionResult.Unreachable($"Connecting to Sparkplug broker {endpoint} timed out.");
        }

        return PluginConnectionResult.Unreachable(
            $"Cannot reach Sparkplug broker {endpoint}: {PluginFailure.Describe(exception)}");
    }

    /// <summary>
    /// Classifies a <c>DisconnectedAsync</c> event. A disconnect carrying a failure is classified
    /// like a connect failure, and stays <c>Unreachable</c> unless that verdict is definitive.
    /// Without a failure, only a not-authorised or bad-authentication-method reason is
    /// <c>Refused</c>; every other reason is <c>Unreachable</c>.
    /// </summary>
    public static PluginConnectionResult Lost(
        MqttClientDisconnectedEventArgs args, string host, int port)
    {
        string endpoint = $"{host}:{port}";

        Exception? thrown = args.Exception;
        if (thrown is not null)
        {
            PluginConnectionResult fromTransport = Classify(thrown, host, port);
            // Only a definitive transport verdict is passed through; anything retryable is
            // reworded as a lost connection with the original failure text.
            if (fromTransport is null || !fromTransport.Definitive)
            {
                return PluginConnectionResult.Unreachable(
                    $"The connection to Sparkplug broker {endpoint} was lost: {PluginFailure.Describe(thrown)}");
            }

            return fromTransport;
        }

        MqttClientDisconnectReason reason = args.Reason;
        // Every other disconnect reason, including a normal close, is left retryable.
        if (reason is not (MqttClientDisconnectReason.NotAuthorized or MqttClientDisconnectReason.BadAuthenticationMethod))
        {
            return PluginConnectionResult.Unreachable(
                $"The connection to Sparkplug broker {endpoint} was closed by the broker: {args.Reason}.");
        }

        return PluginConnectionResult.Refused(
            $"Sparkplug broker {endpoint} disconnected this client: {args.Reason}.");
    }

    /// <summary>Whether a CONNACK result rejects the client itself rather than the moment.</summary>
    private static bool IsRefusal(MqttClientConnectResultCode code)
    {
        return code is MqttClientConnectResultCode.ClientIdentifierNotValid
            or MqttClientConnectResultCode.BadUserNameOrPassword
            or MqttClientConnectResultCode.NotAuthorized
            or MqttClientConnectResultCode.Banned
            or MqttClientConnectResultCode.BadAuthenticationMethod;
    }
}

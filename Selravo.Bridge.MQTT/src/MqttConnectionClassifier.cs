using MQTTnet;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Classifies MQTT connection failures reported by the MQTTnet client and maps them onto
/// Selravo's credential/endpoint vs. transient reachability split.
///
/// Credential/endpoint (<see cref="PluginConnectionFailureKind.Refused"/>):
/// <list type="bullet">
/// <item>TLS handshake was rejected (certificate, protocol).</item>
/// <item>Broker answers with a refusal connect result (bad client identifier, bad username/password, not authorized, banned, bad authentication method).</item>
/// </list>
/// Transient (<see cref="PluginConnectionFailureKind.Unreachable"/>):
/// <list type="bullet">
/// <item>No TCP connection could be made (refused, host unreachable, DNS failure).</item>
/// <item>The connect handshake timed out.</item>
/// <item>The broker closed an already-connected client unexpectedly.</item>
/// </list>
/// </summary>
internal static class MqttConnectionClassifier
{
    /// <summary>Rejects a configured endpoint before any connect is attempted.</summary>
    public static PluginConnectionResult? UnusableEndpoint(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return PluginConnectionResult.Refused("The MQTT broker Host is blank.");
        }

        // Zero, negatives and anything above 65,535 cannot be a TCP port, so a Port of 0 or 70000
        // is refused here before any connect is attempted.
        if (port is < 1 or > 65_535)
        {
            return PluginConnectionResult.Refused($"The MQTT broker Port {port} is not a valid TCP port.");
        }

        return null;
    }

    /// <summary>Classifies a connect failure. Never returns null.</summary>
    public static PluginConnectionResult Classify(Exception exception, string host, int port)
    {
        var broker = $"{host}:{port}";

        // Checked before the connect-result and cancellation cases so a TLS rejection is always
        // reported as Refused, whatever exception type carries it.
        if (TlsRejection.Find(exception) is { } tlsFailure)
        {
            return PluginConnectionResult.Refused(
                $"The TLS handshake with MQTT broker {broker} was rejected: " + TlsRejection.Describe(exception, tlsFailure));
        }

        if (exception is MqttConnectRejectedException connecting)
        {
            var resultCode = connecting.ResultCode;
            // Only the five codes in IsRefusal count as credential problems; any other result code
            // the broker returns is treated as transient.
            return IsRefusal(resultCode)
                ? PluginConnectionResult.Refused($"MQTT broker {broker} refused the connection: {resultCode}.")
                : PluginConnectionResult.Unreachable($"MQTT broker {broker} is not accepting connections: {resultCode}.");
        }

        // Every cancellation lands here and is reported as a timeout, including one the caller
        // requested.
        if (exception is OperationCanceledException)
        {
            return PluginConnectionResult.Unreachable($"Connecting to MQTT broker {broker} timed out.");
        }

        // Fallback for socket, DNS and any other failure, which is why Classify never returns
        // null.
        return PluginConnectionResult.Unreachable($"Cannot reach MQTT broker {broker}: {PluginFailure.Describe(exception)}");
    }

    /// <summary>Classifies an unexpected disconnection of a client that had connected.</summary>
    public static PluginConnectionResult Lost(MqttClientDisconnectedEventArgs args, string host, int port)
    {
        var broker = $"{host}:{port}";
        if (args.Exception is { } exception)
        {
            var classified = Classify(exception, host, port);
            // A Definitive result is kept as is; anything else is reworded as a lost connection,
            // because this client had connected.
            return classified.Definitive
                ? classified
                : PluginConnectionResult.Unreachable($"The connection to MQTT broker {broker} was lost: {PluginFailure.Describe(exception)}");
        }

        // With no exception, only NotAuthorized and BadAuthenticationMethod count as refusals;
        // every other disconnect reason is transient.
        return args.Reason is MqttClientDisconnectReason.NotAuthorized or MqttClientDisconnectReason.BadAuthenticationMethod
            ? PluginConnectionResult.Refused($"MQTT broker {broker} disconnected this client: {args.Reason}.")
            : PluginConnectionResult.Unreachable($"The connection to MQTT broker {broker} was closed by the broker: {args.Reason}.");
    }

    /// <summary>
    /// Keep this list in step with the switch in MqttEgressPluginModule.ClassifyConnectFailure,
    /// which names the same five codes.
    /// </summary>
    private static bool IsRefusal(MqttClientConnectResultCode code) => code is
        MqttClientConnectResultCode.ClientIdentifierNotValid or
        MqttClientConnectResultCode.BadUserNameOrPassword or
        MqttClientConnectResultCode.NotAuthorized or
        MqttClientConnectResultCode.Banned or
        MqttClientConnectResultCode.BadAuthenticationMethod;
}

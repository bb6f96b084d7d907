using MQTTnet;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// The broker answered the CONNECT with a non-success code. MQTTnet 5 returns that answer from
/// ConnectAsync rather than raising it, so the connect sites raise this to carry the code to
/// the classifiers.
/// </summary>
internal sealed class MqttConnectRejectedException(MqttClientConnectResultCode resultCode)
    : Exception($"Connecting with MQTT server failed ({resultCode}).")
{
    public MqttClientConnectResultCode ResultCode { get; } = resultCode;

    /// <summary>Raises the broker's refusal when the CONNACK is not a success.</summary>
    public static void ThrowIfRejected(MqttClientConnectResult result)
    {
        if (result.ResultCode != MqttClientConnectResultCode.Success)
            throw new MqttConnectRejectedException(result.ResultCode);
    }
}

namespace Selravo.Bridge.MQTT;

/// <summary>
/// MQTT delivery semantics, decoupled from the wire library so the settings model stays a
/// plain options record.
/// </summary>
public enum MqttQos
{
    /// <summary>
    /// Numeric values match the MQTT wire levels 0 to 2.
    /// </summary>
    AtMostOnce = 0,
    AtLeastOnce = 1,
    ExactlyOnce = 2,
}

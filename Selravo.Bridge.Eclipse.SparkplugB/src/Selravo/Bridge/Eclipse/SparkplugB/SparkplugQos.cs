/*
 * Message delivery levels whose numeric values match MQTT QoS 0, 1 and 2.
 */
namespace Selravo.Bridge.Eclipse.SparkplugB;

public enum SparkplugQos
{
    AtMostOnce = 0,
    AtLeastOnce = 1,
    ExactlyOnce = 2,
}

using System.ComponentModel.DataAnnotations;

using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>Broker/topic settings shared by a Sparkplug device-data or device-control consumer.</summary>
/// <param name="Host">The MQTT broker host name or IP address.</param>
/// <param name="Port">The MQTT broker TCP port.</param>
/// <param name="GroupId">The Sparkplug Group ID segment.</param>
/// <param name="EdgeNodeId">The Sparkplug Edge Node ID segment.</param>
/// <param name="Qos">The MQTT quality of service level for published messages.</param>
/// <param name="UseTls">A value indicating whether TLS is used for the broker connection.</param>
/// <param name="ClientId">The MQTT client identifier.</param>
/// <param name="UserName">The optional MQTT user name.</param>
/// <param name="Password">The optional MQTT password.</param>
/// <param name="RetainBirthsAndDeaths">A value indicating whether birth and death certificates are retained by the broker.</param>
internal sealed record SparkplugConnectionSettings(
    string Host,
    int Port,
    string GroupId,
    string EdgeNodeId,
    SparkplugQos Qos,
    bool UseTls,
    string ClientId,
    string? UserName,
    string? Password,
    bool RetainBirthsAndDeaths);

/// <summary>
/// Values match the MQTT QoS levels 0, 1 and 2, so a cast gives the wire level.
/// </summary>
public enum SparkplugQos
{
    /// <summary>
    /// Delivered at most once; a message can be lost.
    /// </summary>
    AtMostOnce = 0,
    /// <summary>
    /// Delivered at least once; a consumer may see duplicates.
    /// </summary>
    AtLeastOnce = 1,
    /// <summary>
    /// Delivered exactly once, at the cost of a longer handshake.
    /// </summary>
    ExactlyOnce = 2,
}

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// The broker settings a <see cref="MQTTnet.IMqttClient"/> is built from. The password is
/// redacted from the record's text form.
/// </summary>
internal sealed record SparkplugConnectionSettings(
    string Host,
    int Port,
    string ClientId,
    string? Username,
    string? Password,
    bool UseTls,
    TimeSpan KeepAlive,
    SparkplugQos Qos)
{
    /// <summary>
    /// Overriding PrintMembers keeps the password out of ToString and any log line that formats
    /// this record, while record equality still compares it.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Host = {Host}, Port = {Port}, ClientId = {ClientId}, Username = {Username}, ");
        builder.Append($"Password = [redacted], UseTls = {UseTls}, KeepAlive = {KeepAlive}, Qos = {Qos}");
        return true;
    }
}

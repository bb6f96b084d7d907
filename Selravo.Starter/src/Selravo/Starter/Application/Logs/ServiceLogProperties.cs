namespace Selravo.Starter.Application.Logs;

/// <summary>
/// Custom log-event property names attached to log events emitted on behalf of a service.
/// </summary>
internal static class ServiceLogProperties
{
    /// <summary>
    /// These names are the keys added to log events; changing them changes the keys consumers
    /// filter on.
    /// </summary>
    public const string ServiceId = "ServiceId";
    public const string ServiceName = "ServiceName";
    public const string StackId = "StackId";
    public const string StackName = "StackName";
}

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// How the plugin authenticates to Event Hubs. <c>ConnectionString</c> is a shared access policy (hub-scoped
/// or namespace-scoped); the others are Azure.Identity modes - Managed Identity /
/// <c>DefaultAzureCredential</c> for Bridge running in Azure, or a service principal from outside it.
/// </summary>
public enum EventHubsAuthMode
{
    /// <summary>
    /// This is the only mode that can open a client without an explicit hub name, and only with a
    /// hub-scoped string.
    /// </summary>
    ConnectionString,
    DefaultAzureCredential,
    ManagedIdentity,
    ClientSecret,
    ClientCertificate,
}

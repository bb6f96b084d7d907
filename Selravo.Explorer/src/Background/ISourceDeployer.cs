namespace Selravo.Explorer.Background;

/// <summary>
/// Deploys and tears down external connections (e.g. acquisition sources) managed
/// by the Pulse module. Allows application use-cases to drive source lifecycle
/// without depending on Pulse internals directly.
/// </summary>
internal interface ISourceDeployer
{
    /// <summary>Connects (deploys) the source with the given identifier.</summary>
    Task DeployAsync(string id, string type, CancellationToken ct);

    /// <summary>Disconnects (undoes deployment of) the source with the given identifier.</summary>
    Task UndeployAsync(string id, string type, CancellationToken ct);
}

/*
 * The contract to deploy a collector config, returning an outcome, and to undeploy or disable by
 * id.
 */
namespace Selravo.Collector;

public interface ICollectorDeployer
{
    Task<DeployOutcome> DeployAsync(
        CollectorInstanceConfig config,
        CancellationToken cancellationToken);
    Task UndeployAsync(string id, bool waitForTeardown = false);
    Task DisableAsync(string id);
}

/*
 * Hosted service whose start and stop both complete at once; building it when the host starts
 * makes dependency injection resolve the resilience options.
 */
using Microsoft.Extensions.Hosting;

namespace Selravo.Core.Agent.Runtime;

public sealed class AgentResilienceOptionsStartupValidator : IHostedService
{
    public AgentResilienceOptionsStartupValidator(AgentResilienceOptions options)
    {
    }

    public Task StartAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}

using Microsoft.Extensions.Hosting;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Background service that connects to the configured MCP servers at application startup
/// and keeps retrying unavailable ones for the application's lifetime.
/// </summary>
public sealed class McpClientInitializerHostedService : BackgroundService
{
    private readonly McpClientRegistry _registry;

    public McpClientInitializerHostedService(McpClientRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// The returned task ends with OperationCanceledException on shutdown, which BackgroundService
    /// treats as a normal stop.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return _registry.RunReconnectLoopAsync(stoppingToken);
    }
}

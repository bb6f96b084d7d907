using System.Net.Http.Headers;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Collects startup diagnostics from <c>AddModel*</c> extension methods and
/// buffers them for an <see cref="IHostedService"/> to log once the logger factory
/// is available. <c>ILoggerProvider</c> instances added before
/// <c>Logging.AddProvider</c> are ignored by the framework, so this pattern
/// avoids that bootstrap problem.
/// </summary>
internal sealed class AgentModelDiagnostics
{
    public List<Action<ILogger>> Entries { get; } = [];

    /// <summary>
    /// Returns the one shared instance so several AddModel calls append to the same buffer and the
    /// logger service is registered only once.
    /// </summary>
    public static AgentModelDiagnostics GetOrAdd(IServiceCollection services)
    {
        // Only a registration holding a ready instance counts; a type or factory registration of
        // this class would not be found here, and a second instance would be added.
        if (services.FirstOrDefault(d => d.ServiceType == typeof(AgentModelDiagnostics))
                ?.ImplementationInstance is AgentModelDiagnostics existing)
        {
            return existing;
        }

        var diagnostics = new AgentModelDiagnostics();
        services.AddSingleton(diagnostics);
        services.AddHostedService<AgentModelDiagnosticsLogger>();
        return diagnostics;
    }
}

internal sealed class AgentModelDiagnosticsLogger : IHostedService
{
    private readonly AgentModelDiagnostics _diagnostics;
    private readonly ILogger<AgentModelDiagnosticsLogger> _logger;

    public AgentModelDiagnosticsLogger(AgentModelDiagnostics diagnostics, ILogger<AgentModelDiagnosticsLogger> logger)
    {
        _diagnostics = diagnostics;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var entry in _diagnostics.Entries)
        {
            // Entries run in the order the registration calls added them, each once per host
            // start.
            entry(_logger);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

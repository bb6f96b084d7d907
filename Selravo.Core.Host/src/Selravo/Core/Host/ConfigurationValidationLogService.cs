/*
 * Logs the startup validation report through the host's logger when the hosted service starts.
 * Error findings are logged at error level and every other severity as a warning. Stopping does
 * nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Host;

public sealed class ConfigurationValidationLogService : IHostedService
{
    private readonly ConfigurationValidationReport report;
    private readonly ILogger<ConfigurationValidationLogService> logger;

    public ConfigurationValidationLogService(ConfigurationValidationReport report, ILogger<ConfigurationValidationLogService> logger)
    {
        this.report = report;
        this.logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var finding in report.Findings)
        {
            if (finding.Severity == ConfigurationFindingSeverity.Error)
            {
                // Message and key go in as structured properties, so the key can be queried apart
                // from the text.
                logger.LogError("Configuration: {Message} (key: {ConfigurationKey})", finding.Message, finding.Key);
            }
            else
            {
                logger.LogWarning("Configuration: {Message} (key: {ConfigurationKey})", finding.Message, finding.Key);
            }
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

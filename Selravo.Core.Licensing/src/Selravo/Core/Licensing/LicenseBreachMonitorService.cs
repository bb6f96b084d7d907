using Microsoft.Extensions.Hosting;

namespace Selravo.Core.Licensing;

/// <summary>
/// Starts the <see cref="LicenseBreachMonitor"/> once the host starts, so standing breaches are
/// tracked from then on, and releases its tracker subscriptions when the host stops.
/// </summary>
public sealed class LicenseBreachMonitorService : IHostedService
{
    private readonly LicenseBreachMonitor _monitor;

    public LicenseBreachMonitorService(LicenseBreachMonitor monitor)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _monitor.Start();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _monitor.Dispose();
        return Task.CompletedTask;
    }
}

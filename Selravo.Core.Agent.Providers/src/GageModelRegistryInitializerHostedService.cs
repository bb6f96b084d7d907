/*
 * Keeps the Gage registry's pinned catalog in step with configuration for the life of the host. At
 * start it forces the Enabled option off when the host does not authenticate, pins once, then
 * registers a configuration-reload watch that re-reads the enabled flag. Each flag change pins
 * again and, under push propagation, starts or stops the push subscription. Unless propagation is
 * in-process, it then reconciles the push subscription and re-pins on a timer until the host
 * stops.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Pins Pulse's Gage model catalog at boot and watches for hot reloads of the enabled flag, so flipping
/// <c>Pulse:Gage:Enabled</c> takes effect without a restart.
/// </summary>
internal sealed class GageModelRegistryInitializerHostedService : BackgroundService
{
    // Safety net beside the push subscription.
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromMinutes(10);

    private const string Component = "Gage";
    private readonly GageModelRegistry _registry;
    private readonly GageAgentOptions _options;
    private readonly IConfiguration _configuration;
    private readonly ILogger<GageModelRegistryInitializerHostedService> _logger;
    private readonly GageCatalogPropagation _propagation;
    private readonly GageCatalogPushSubscription? _push;
    private readonly TimeSpan _refreshInterval;
    private readonly bool _hostAuthenticated;
    private readonly string _enabledKey;
    private IDisposable? _enabledWatch;

    public GageModelRegistryInitializerHostedService(
        GageModelRegistry registry,
        GageAgentOptions options,
        IConfiguration configuration,
        string sectionPath,
        ILogger<GageModelRegistryInitializerHostedService> logger,
        TimeSpan? refreshInterval = null,
        GageCatalogPropagation propagation = GageCatalogPropagation.Push,
        GageCatalogPushSubscription? push = null,
        bool hostAuthenticated = true)
    {
        _registry = registry;
        _options = options;
        _configuration = configuration;
        _logger = logger;
        _propagation = propagation;
        _push = push;
        _hostAuthenticated = hostAuthenticated;
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
        // ConfigurationPath.Combine joins with ':', so a section path of "Pulse:Gage" yields the
        // key "Pulse:Gage:Enabled".
        _enabledKey = ConfigurationPath.Combine(sectionPath, nameof(GageAgentOptions.Enabled));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A host that never signs in to Pulse can't use Gage. Say so rather than leaving the assistant quietly unavailable.
        if (!_hostAuthenticated && _configuration.GetValue<bool>(_enabledKey))
        {
            _logger.LogWarning(
                "{Component} is enabled in {Key}, but this host does not sign in to Pulse (Pulse:Auth:Enabled is off), so Gage stays off: no token is requested, no catalog is pinned and the assistant is not offered. Set Pulse:Auth:Enabled=true and restart to use it.",
                Component, _enabledKey);
            // Set before the first pin and before the watch is registered, so the immediate
            // OnConfigurationReloaded call below computes false and sees no change.
            _options.Enabled = false;
        }

        await _registry.PinAsync(stoppingToken);

        // OnChange re-registers on each reload token, so every later reload reaches the callback
        // until the watch is disposed.
        _enabledWatch = ChangeToken.OnChange(_configuration.GetReloadToken, OnConfigurationReloaded);
        // Runs once immediately to catch any difference between the configured flag and the
        // current option value.
        OnConfigurationReloaded();

        if (_propagation == GageCatalogPropagation.InProcess)
        {
            // In-process propagation has no push subscription and no timer, so ExecuteAsync ends
            // here while the reload watch stays active.
            return;
        }

        await ReconcilePushAsync();

        await RunPeriodicRefreshAsync(stoppingToken);
    }

    // Boot already pins above, so the timer is purely the safety net behind the push.
    private async Task RunPeriodicRefreshAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_refreshInterval);
        try
        {
            // The first tick arrives one interval after the loop starts, which is 10 minutes by
            // default. Cancellation makes this call throw rather than return false, and the catch
            // below absorbs it.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Skipping the tick instead of leaving the loop lets refreshes resume as soon as
                // the flag turns back on.
                if (!_options.Enabled)
                {
                    continue;
                }

                _logger.LogDebug(
                    "{Component} periodic re-pin ({Interval}): refreshing the catalog from Pulse as a safety net behind the catalog push.",
                    Component, _refreshInterval);

                await _registry.PinAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host stopping.
        }
    }

    private async Task ReconcilePushAsync()
    {
        if (_push is null)
        {
            return;
        }

        if (_options.Enabled)
        {
            await _push.StartAsync();
        }
        else
        {
            await _push.StopAsync();
        }
    }

    private void OnConfigurationReloaded()
    {
        try
        {
            // On a host that does not authenticate, this is false whatever the configuration says,
            // so a reload cannot enable Gage.
            var enabled = _hostAuthenticated && _configuration.GetValue<bool>(_enabledKey);
            if (enabled == _options.Enabled)
            {
                return;
            }

            // Written before the background pin starts, so the periodic loop and the reconcile
            // below already see the new value.
            _options.Enabled = enabled;
            _logger.LogInformation(
                "{Component} enabled setting ({Key}) changed to {Enabled}; reconciling the pinned model catalog live.",
                Component, _enabledKey, enabled);

            // Reconcile off the OnChange thread: turning on is a blocking Pulse fetch.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _registry.PinAsync();
                    // The push subscription follows the flag live; in-process propagation has none.
                    if (_propagation == GageCatalogPropagation.Push)
                    {
                        await ReconcilePushAsync();
                    }
                }
                catch (Exception ex)
                {
                    // The task is discarded, so this catch is the only place its failures are
                    // observed.
                    _logger.LogError(ex, "{Component} live reconcile after the enabled setting changed failed.", Component);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} enabled-setting watch could not read {Key} from configuration; leaving state as-is.",
                Component, _enabledKey);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopped before base.StopAsync, which cancels ExecuteAsync's token and waits for it to
        // finish.
        if (_push is not null)
        {
            await _push.StopAsync(cancellationToken);
        }

        await base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        // Ends the reload callbacks so no reconcile starts after disposal.
        _enabledWatch?.Dispose();
        base.Dispose();
    }
}

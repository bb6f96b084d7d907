/*
 * Registers in a dependency injection container the services a component needs to check its
 * licence and stay connected to the cloud portal. Both public entry points work out the portal
 * host, port and TLS flag from configuration and pass them to one shared core registration. The
 * second entry point also registers token-fetching credentials and, when authentication is on,
 * hands their token delegate to the connection options. The core builds most services as singleton
 * factories that read the component name from the configured options and derive the data folder
 * from it, so those options must carry a Component before anything is resolved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Licensing;
using Selravo.Core.Metrics;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Portal.Client;

/// <summary>Registers the licensing services and the cloud-portal connection of a component: the instance identity snapshot, the licence bundle store and cache, the licence anchor and defaults, the licence evaluator and breach monitor, a <see cref="PortalClient"/> singleton built from the options, and the <see cref="PortalConnectionHostedService"/>.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers licensing and the portal link, with the portal endpoint taken from the configuration and the connection options set by <paramref name="configure"/>.</summary>
    public static IServiceCollection AddSelravoLicensing(this IServiceCollection services, IConfiguration configuration, Action<PortalConnectionOptions> configure)
    {
        // Only the endpoint comes from configuration here, so configure must set Component and
        // InstanceIdProvider, because the core's factories read both from the options.
        var (host, port, useTls) = CloudPortal.Resolve(configuration, false);
        return AddSelravoLicensingCore(services, configuration, host, port, useTls, configure);
    }

    /// <summary>Registers licensing and the portal link for a <paramref name="component"/>, with the connection and its credentials read from the configuration.</summary>
    /// <remarks>The client id falls back to <paramref name="clientIdFallback"/>, or to <paramref name="component"/> when that is null.</remarks>
    public static IServiceCollection AddSelravoLicensing(this IServiceCollection services, IConfiguration configuration, string component, Func<IServiceProvider, string> instanceIdProvider, string version, string clientIdFallback = null)
    {
        // For example, component "Gateway" with no fallback gives the client id default "Gateway".
        var clientIdDefault = clientIdFallback ?? component;
        var connection = PulseConnection.FromConfiguration(configuration, clientIdDefault);
        // These values are read once at registration, and the options step further down closes
        // over them rather than reading configuration again.
        var authEnabled = connection.AuthEnabled;
        var tokenEndpoint = connection.TokenEndpoint;

        // The handler receives a delegate, so LicensingLinkCredentials.Resolve reads configuration
        // when the handler calls it, not at registration; with no logger factory registered the
        // logger becomes NullLogger.
        services.AddSingleton(sp =>
        {
            ILogger logger = sp.GetService<ILoggerFactory>()?.CreateLogger(typeof(ServiceCollectionExtensions)) ?? NullLogger.Instance;
            return new LicensingLinkCredentials(new PulseClientCredentialsHandler(
                () => LicensingLinkCredentials.Resolve(configuration, clientIdDefault, tokenEndpoint),
                logger,
                component + " licensing link",
                null,
                null));
        });

        // This lambda sets the three option values the core reads: Component through ComponentOf,
        // and InstanceIdProvider and Version in the PortalClient factory.
        AddSelravoLicensingCore(services, configuration, connection.Host, connection.Port, connection.UseTls, opts =>
        {
            opts.Component = component;
            opts.InstanceIdProvider = instanceIdProvider;
            opts.Version = version;
        });

        // Options configure actions run in registration order, so this runs after the core's
        // configure step and resolves the credentials singleton; with authentication disabled
        // AccessTokenProvider is set to null.
        services.AddOptions<PortalConnectionOptions>().Configure<LicensingLinkCredentials>((opts, credentials) =>
            opts.AccessTokenProvider = BuildAccessTokenProvider(authEnabled, credentials.Handler.GetTokenAsync));

        return services;
    }

    private static IServiceCollection AddSelravoLicensingCore(IServiceCollection services, IConfiguration configuration, string host, int port, bool useTls, Action<PortalConnectionOptions> configure)
    {
        // Every factory below finds the component through these options, so this must be
        // registered before any of them is resolved.
        services.Configure(configure);

        services.AddSingleton(sp =>
        {
            var component = ComponentOf(sp);
            ILogger logger = sp.GetService<ILoggerFactory>()?.CreateLogger<InstanceIdentitySnapshot>();
            return InstanceIdentitySnapshot.Read(logger ?? NullLogger.Instance, component, ResolveDataPath(configuration, component));
        });

        // InstanceIdProvider is invoked once, when the client is first resolved, and must not be
        // null. Unlike the other factories, this one requires an ILoggerFactory.
        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<PortalConnectionOptions>>().Value;
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            return new PortalClient(new PortalClientOptions
            {
                Host = host,
                Port = port,
                UseTls = useTls,
                Component = options.Component,
                InstanceId = options.InstanceIdProvider(sp),
                Version = options.Version,
                AccessTokenProvider = options.AccessTokenProvider,
                IdentityTokenProvider = options.IdentityTokenProvider,
                IdentityPersisted = sp.GetRequiredService<InstanceIdentitySnapshot>().IdentityPersisted,
                RetryUnacknowledged = true,
            }, loggerFactory.CreateLogger<PortalClient>(), null);
        });

        services.AddSingleton<AnnounceTrigger>();
        services.AddSingleton<ILicenseVerifier, JwtLicenseVerifier>();

        // The store shares the data path with the identity snapshot and is bound to its serial, so
        // resolving it builds the snapshot first.
        services.AddSingleton(sp =>
        {
            var component = ComponentOf(sp);
            ILogger logger = sp.GetService<ILoggerFactory>()?.CreateLogger<LicenseBundleFileStore>();
            return new LicenseBundleFileStore(
                ResolveDataPath(configuration, component),
                component,
                sp.GetRequiredService<InstanceIdentitySnapshot>().Serial,
                sp.GetRequiredService<ILicenseVerifier>(),
                logger ?? NullLogger.Instance);
        });

        // The cache is filled from the bundle file store once, on first resolution, and later
        // resolutions return the same filled instance.
        services.AddSingleton<ILicenseCache>(sp =>
        {
            var cache = new LicenseCache();
            sp.GetRequiredService<LicenseBundleFileStore>().Load(cache);
            return cache;
        });

        services.AddSingleton<ILicenseStateStore>(sp =>
        {
            var component = ComponentOf(sp);
            var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger<MpacLicenseStateStore>();
            return new MpacLicenseStateStore(ResolveDataPath(configuration, component), component, logger);
        });

        // DateTime.UtcNow is taken when the anchor is first resolved, and together with the
        // snapshot's grace anchor and serial it fixes the anchor for the container's lifetime.
        services.AddSingleton(sp =>
        {
            var component = ComponentOf(sp);
            var dataPath = ResolveDataPath(configuration, component);
            ILogger logger = sp.GetService<ILoggerFactory>()?.CreateLogger<LicenseAnchor>();
            var identity = sp.GetRequiredService<InstanceIdentitySnapshot>();
            return LicenseAnchor.Resolve(logger ?? NullLogger.Instance, component, dataPath, identity.GraceAnchorUtc, DateTime.UtcNow, identity.Serial);
        });

        // Defaults depend on the component and the anchor time, and are logged once when first
        // resolved and only if they exist and a logger factory is present.
        services.AddSingleton(sp =>
        {
            var component = ComponentOf(sp);
            var defaults = LicenseDefaultsCatalog.Resolve(component, sp.GetRequiredService<LicenseAnchor>().AnchorUtc);
            if (defaults.Exists)
            {
                var logger = sp.GetService<ILoggerFactory>()?.CreateLogger("Selravo.Core.Licensing.LicenseDefaults");
                if (logger != null)
                {
                    // Keys are sorted ordinally, a limit of -1 prints as unlimited and a null
                    // limit as 0; for example api at -1 and users at 5 gives "api=unlimited,
                    // users=5".
                    var metrics = defaults.HasMetrics
                        ? string.Join(", ", defaults.Metrics
                            .OrderBy(m => m.Key, StringComparer.Ordinal)
                            .Select(m => m.Key + "=" + (m.Value.Limit == -1 ? "unlimited" : m.Value.Limit?.ToString() ?? "0")))
                        : "no entitlements";
                    // A null grace end means the default tier does not lapse; otherwise the time
                    // prints in the universal sortable "u" format.
                    var grace = defaults.GraceEndsAtUtc is DateTime graceEnds ? $"ends {graceEnds:u}" : "does not lapse";
                    logger.LogInformation("{Component} default tier: {Metrics}. If no licence is acquired, grace {Grace}.", component, metrics, grace);
                }
            }
            return defaults;
        });

        services.AddSingleton<ILicenseEvaluator, LicenseEvaluator>();

        // TryAdd leaves any earlier LicenseBreachMonitor registration in place. IUsageTracker must
        // be registered in the container, while the evaluator, time provider and logger are
        // optional lookups and may be null.
        services.TryAddSingleton(sp =>
        {
            var component = ComponentOf(sp);
            var usageTracker = sp.GetRequiredService<IUsageTracker>();
            var evaluator = sp.GetService<ILicenseEvaluator>();
            var timeProvider = sp.GetService<TimeProvider>();
            var logger = sp.GetService<ILoggerFactory>()?.CreateLogger<LicenseBreachMonitor>();
            return new LicenseBreachMonitor(component, usageTracker, evaluator, timeProvider, logger, null);
        });
        // The breach-state interface resolves to the same monitor instance rather than a second
        // one.
        services.TryAddSingleton<ILicenseBreachState>(sp => sp.GetRequiredService<LicenseBreachMonitor>());

        services.AddHostedService<LicenseBreachMonitorService>();
        services.AddHostedService<PortalConnectionHostedService>();
        return services;
    }

    private static string ComponentOf(IServiceProvider sp)
        => sp.GetRequiredService<IOptions<PortalConnectionOptions>>().Value.Component;

    /// <summary>
    /// The folder is built from the "Data" configuration value and the component name, so every
    /// licensing file for one component lands in the same place.
    /// </summary>
    private static string ResolveDataPath(IConfiguration configuration, string component)
        => SelravoPathResolver.Resolve(configuration.GetValue<string>("Data"), component, "Data");

    /// <summary>Returns <paramref name="fetchToken"/> when authentication is enabled, otherwise null.</summary>
    internal static Func<CancellationToken, Task<string>> BuildAccessTokenProvider(bool authEnabled, Func<CancellationToken, Task<string>> fetchToken)
    {
        // A null provider is what the portal client receives as its access token source when
        // authentication is off.
        if (!authEnabled)
        {
            return null;
        }
        return fetchToken;
    }
}

/// <summary>Outcome of sending a message.</summary>
public enum MessageSendResult
{
    Sent,
    Suppressed,
    Failed,
    Refused,
}

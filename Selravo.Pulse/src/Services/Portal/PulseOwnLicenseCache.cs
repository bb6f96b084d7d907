using System;
using System.Linq;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Selravo.Core.Licensing;

namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// Seeds the shared <see cref="LicenseCache"/> with this install's own license,
/// from Pulse's license mirror repository, before anything can read it.
/// </summary>
/// <remarks>
/// The cache is otherwise filled by the Portal connection's replication, which
/// is optional. Seeding from the license mirror (<c>licenses.data</c>) means the
/// cache holds this install's license whether or not that connection runs.
/// </remarks>
public static class PulseOwnLicenseCache
{
    public static IServiceCollection AddPulseOwnLicenseCache(this IServiceCollection services)
    {
        // The factory runs once, on the first resolution of ILicenseCache. Loading and seeding
        // therefore finish before any consumer receives the cache.
        services.AddSingleton<ILicenseCache>(sp =>
        {
            var cache = new LicenseCache();

            var store = sp.GetRequiredService<LicenseBundleFileStore>();
            // The bundle store loads first, and the mirror's own licences are applied on top of
            // it. An exception from Load is not caught here and fails the resolution; only Seed is
            // guarded.
            store.Load(cache);

            // Logging is optional. Without a logger factory, the seed reports to NullLogger.
            var logger = sp.GetService<ILoggerFactory>()?.CreateLogger(typeof(PulseOwnLicenseCache))
                         ?? NullLogger.Instance;

            Seed(cache, sp.GetRequiredService<IPulse>(), logger);

            return cache;
        });

        return services;
    }

    /// <summary>
    /// Populates the cache from the mirror, applying every license whose
    /// instance is this install's own.
    /// </summary>
    /// <param name="cache">The process-wide license cache to populate.</param>
    /// <param name="pulse">Pulse, whose serial names this installation's instance.</param>
    /// <param name="logger">The seeding outcome is reported here.</param>
    /// <returns>How many licenses were applied.</returns>
    internal static int Seed(ILicenseCache cache, IPulse pulse, ILogger logger)
    {
        try
        {
            // Match by instance: the mirror holds licences for every instance
            // this Pulse serves.
            var serial = pulse.Serial;
            if (string.IsNullOrEmpty(serial))
            {
                logger.LogWarning("Pulse is not seeding its own license from the mirror: this install's instance serial is not readable");
                return 0;
            }

            // The factory is synchronous, so the repository read blocks until it completes.
            var mirrored = pulse.Licenses.GetAllAsync().GetAwaiter().GetResult();
            // The match is ordinal, so the serial must agree exactly, case included. No match
            // applies nothing and logs a count of 0.
            var own = mirrored.Where(l => string.Equals(l.InstanceId, serial, StringComparison.Ordinal)).ToList();

            foreach (var entry in own)
            {
                var envelope = Selravo.Pulse.Presentation.Mapping.Licenses.LicenseDtoMapper.ToEnvelope(entry);
                // Each of this install's entries is applied as Added, in mirror order.
                cache.Apply(envelope.License, envelope.Jwt, entry.IssuedAtUnix, Selravo.Portal.Shared.Notifications.ChangeType.Created);
            }

            logger.LogInformation(
                "Pulse seeded {Count} of its own license(s) from the mirror for instance {InstanceId}; " +
                "the mirror holds {Mirrored} license(s) in total, across every instance this Pulse serves",
                own.Count, serial, mirrored.Count);

            return own.Count;
        }
        catch (Exception ex)
        {
            // Never fatal: the cache is simply left unseeded.
            logger.LogWarning("Pulse could not seed its own license from the mirror: {Error}", ex.Message);
            // This also returns 0 when some entries were applied before the failure.
            return 0;
        }
    }
}

using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Host;

/// <summary>
/// Applies the <c>Kestrel:Limits</c> configuration subsection to the host's Kestrel server.
///
/// Every key is optional: an unset key leaves Kestrel's own value in place, so a host that
/// omits the section runs on Kestrel's defaults.
/// </summary>
public static class KestrelLimitsExtensions
{
    /// <summary>
    /// Grace period in seconds used when a rate is set but its grace key is not.
    /// </summary>
    private const int DefaultDataRateGracePeriodSeconds = 5;

    public static WebApplicationBuilder AddSelravoKestrelLimits(this WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The same section key is declared in the schema below; changing one without the other
        // splits binding from validation.
        var limitsSection = builder.Configuration.GetSection(KestrelLimitsSchema.Section);

        // The section is read when Kestrel is configured, not here, so values present by then are
        // applied.
        builder.WebHost.ConfigureKestrel(options => ApplyLimits(options.Limits, limitsSection));

        builder.ExpectConfiguration(KestrelLimitsSchema.Schema);

        return builder;
    }

    /// <summary>
    /// Copies the subsection onto the limits, leaving every key that is not set at whatever
    /// Kestrel already has.
    /// </summary>
    public static void ApplyLimits(KestrelServerLimits limits, IConfiguration limitsSection)
    {
        // A zero removes the cap rather than limiting every request body to zero bytes.
        if (limitsSection.GetValue<long?>("MaxRequestBodySize") is { } maxRequestBodySize)
        {
            // Example: 0 gives null (no cap); 10485760 caps bodies at 10 MB.
            limits.MaxRequestBodySize = maxRequestBodySize == 0 ? null : maxRequestBodySize;
        }

        if (limitsSection.GetValue<long?>("MaxConcurrentConnections") is { } maxConcurrentConnections)
        {
            limits.MaxConcurrentConnections = maxConcurrentConnections;
        }

        if (limitsSection.GetValue<long?>("MaxConcurrentUpgradedConnections") is { } maxUpgraded)
        {
            limits.MaxConcurrentUpgradedConnections = maxUpgraded;
        }

        if (limitsSection.GetValue<int?>("KeepAliveTimeoutSeconds") is { } keepAlive)
        {
            limits.KeepAliveTimeout = TimeSpan.FromSeconds(keepAlive);
        }

        if (limitsSection.GetValue<int?>("RequestHeadersTimeoutSeconds") is { } headersTimeout)
        {
            limits.RequestHeadersTimeout = TimeSpan.FromSeconds(headersTimeout);
        }

        if (limitsSection.GetValue<int?>("MaxRequestHeaderCount") is { } headerCount)
        {
            limits.MaxRequestHeaderCount = headerCount;
        }

        if (limitsSection.GetValue<int?>("MaxRequestHeadersTotalSizeKB") is { } headersTotal)
        {
            // Configured in kilobytes: 32 becomes 32768 bytes. Values over about two million
            // overflow int.
            limits.MaxRequestHeadersTotalSize = headersTotal * 1024;
        }

        if (limitsSection.GetValue<int?>("MaxRequestLineSize") is { } lineSize)
        {
            limits.MaxRequestLineSize = lineSize;
        }

        if (limitsSection.GetValue<int?>("Http2MaxStreamsPerConnection") is { } http2Streams)
        {
            limits.Http2.MaxStreamsPerConnection = http2Streams;
        }

        if (limitsSection.GetValue<int?>("Http2InitialConnectionWindowSize") is { } connectionWindow)
        {
            limits.Http2.InitialConnectionWindowSize = connectionWindow;
        }

        if (limitsSection.GetValue<int?>("Http2InitialStreamWindowSize") is { } streamWindow)
        {
            limits.Http2.InitialStreamWindowSize = streamWindow;
        }

        // Always assigned; ResolveMinDataRate hands back the current value when the rate key is
        // unset.
        limits.MinRequestBodyDataRate = ResolveMinDataRate(limitsSection,
            "MinRequestBodyDataRateBytesPerSecond", "MinRequestBodyDataRateGracePeriodSeconds",
            limits.MinRequestBodyDataRate);

        limits.MinResponseDataRate = ResolveMinDataRate(limitsSection,
            "MinResponseDataRateBytesPerSecond", "MinResponseDataRateGracePeriodSeconds",
            limits.MinResponseDataRate);
    }

    /// <summary>
    /// An unset rate keeps the current value; a rate of zero or less removes the minimum; any
    /// other rate uses its grace period, or five seconds when none is set.
    /// </summary>
    private static MinDataRate? ResolveMinDataRate(
        IConfiguration section,
        string rateKey,
        string graceKey,
        MinDataRate? current)
    {
        // A present but unparsable value makes GetValue throw rather than count as unset.
        if (section.GetValue<double?>(rateKey) is not { } rate)
        {
            return current;
        }

        if (rate <= 0)
        {
            return null;
        }

        var grace = section.GetValue<int?>(graceKey) ?? DefaultDataRateGracePeriodSeconds;

        // Example: rate 240 with no grace key gives 240 bytes/second with a five-second grace
        // period.
        return new MinDataRate(rate, TimeSpan.FromSeconds(grace));
    }
}

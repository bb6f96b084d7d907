using System.Linq;

namespace Selravo.Core.Host;

/// <summary>
/// The keys KestrelLimitsExtensions.AddSelravoKestrelLimits binds, as the schema the host
/// validates its own configuration against.
///
/// Every key is optional: a host that omits any of them keeps Kestrel's own value.
/// </summary>
public static class KestrelLimitsSchema
{
    /// <summary>
    /// Must match the section AddSelravoKestrelLimits reads.
    /// </summary>
    public const string Section = "Kestrel:Limits";

    public static ConfigurationSchema Schema { get; } = Build();

    private static ConfigurationSchema Build()
    {
        // Each key here must match a key ApplyLimits reads, with the same kind, or validation and
        // binding disagree.
        var limits = new (string Key, ConfigurationValueKind Kind)[]
        {
            // Integer properties on KestrelServerLimits itself.
            ("MaxConcurrentConnections", ConfigurationValueKind.Integer),
            ("MaxConcurrentUpgradedConnections", ConfigurationValueKind.Integer),
            ("KeepAliveTimeoutSeconds", ConfigurationValueKind.Integer),
            ("RequestHeadersTimeoutSeconds", ConfigurationValueKind.Integer),
            ("MaxRequestBodySize", ConfigurationValueKind.Integer),
            ("MaxRequestHeaderCount", ConfigurationValueKind.Integer),
            ("MaxRequestHeadersTotalSizeKB", ConfigurationValueKind.Integer),
            ("MaxRequestLineSize", ConfigurationValueKind.Integer),

            // HTTP/2 limits - on KestrelServerLimits.Http2.
            ("Http2MaxStreamsPerConnection", ConfigurationValueKind.Integer),
            ("Http2InitialConnectionWindowSize", ConfigurationValueKind.Integer),
            ("Http2InitialStreamWindowSize", ConfigurationValueKind.Integer),

            // MinDataRate - the rate is a number, and the grace window is carried under its
            // own key.
            ("MinRequestBodyDataRateBytesPerSecond", ConfigurationValueKind.Number),
            ("MinResponseDataRateBytesPerSecond", ConfigurationValueKind.Number),
            ("MinRequestBodyDataRateGracePeriodSeconds", ConfigurationValueKind.Integer),
            ("MinResponseDataRateGracePeriodSeconds", ConfigurationValueKind.Integer),
        };

        // Full paths are built with a hard-coded prefix that must stay equal to Section plus a
        // colon.
        return new ConfigurationSchema(
            Keys: limits.Select(limit => new ConfigurationExpectation(
                "Kestrel:Limits:" + limit.Key, limit.Kind)).ToArray(),
            Sections: new[]
            {
                new ConfigurationSectionExpectation(Section, limits.Select(limit => limit.Key).ToArray()),
            });
    }
}

namespace Selravo.Connect.IETF.Http.Config;

internal sealed class SubscriptionConfig
{
    /// <summary>
    /// Defaults to 10 seconds, which makes the latency default 20 seconds.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>How far behind real time to query on each poll. Defaults to 2 × PollInterval.</summary>
    public TimeSpan? AllowedLatency { get; set; }
}

namespace Selravo.Core.Plugins;

/// <summary>
/// Configuration for plugin connection monitoring.
/// </summary>
/// <remarks>
/// Carries only the <b>grace window</b>. The <b>cadence</b> lives in <see cref="PluginConnectionMonitorOptions"/>.
/// </remarks>
public sealed record PluginConnectionOptions(TimeSpan Grace)
{
    /// <summary>Grace of 60 s.</summary>
    public static PluginConnectionOptions Default { get; } = new(TimeSpan.FromSeconds(60));
}

/// <summary>
/// Configuration for the runtime's <b>connection monitor</b> — the steady check that follows the running
/// state.
/// </summary>
/// <remarks>
/// The <b>jitter</b> keeps co-running instances from probing in lock-step: each interval is multiplied by
/// a value in 1 ± <see cref="JitterFraction"/>.
/// </remarks>
public sealed record PluginConnectionMonitorOptions(
    TimeSpan TickInterval,
    TimeSpan ProbeInterval,
    double JitterFraction,
    TimeSpan ProbeTimeout)
{
    /// <summary>Tick every second, probe each running instance every ~20 s ± 20% (16-24 s), give up on a probe after 10 s.</summary>
    public static PluginConnectionMonitorOptions Default { get; } = new(
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(20),
        JitterFraction: 0.2,
        ProbeTimeout: TimeSpan.FromSeconds(10));
}

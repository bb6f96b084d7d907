namespace Selravo.Historian.Collectors;

/// <summary>
/// Coarse lifecycle state of a collector job. Mirrors the persisted
/// <c>CollectorLifecycleStatusEnum</c> (Selravo.Historian.EF) but lives in
/// the EF-free surface so the audit chain and downstream consumers can name
/// the same vocabulary without dragging in database types.
/// </summary>
public enum CollectorStatusKind
{
    /// <summary>Healthy poller / writer — active data flow within expected cadence.</summary>
    Running = 0,
    /// <summary>Collector failed (exception or upstream probe returned bad quality).</summary>
    Failure = 1,
    /// <summary>Collector was explicitly stopped / restarted / graceful shutdown.</summary>
    Stopped = 2,
    /// <summary>Bridge-mode source is configured but not currently probing/polling successfully.</summary>
    Disconnected = 3,
}

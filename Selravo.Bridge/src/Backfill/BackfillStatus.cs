namespace Selravo.Bridge.Backfill;

/// <summary>Lifecycle states for a backfill ingest job.</summary>
public enum BackfillStatus
{
    /// <summary>Job accepted but not yet started.</summary>
    Pending,
    /// <summary>Job is actively reading and forwarding records.</summary>
    Running,
    /// <summary>Job completed successfully.</summary>
    Completed,
    /// <summary>Job terminated with an unrecoverable error.</summary>
    Faulted,
    /// <summary>Job was stopped via the API before completion.</summary>
    Cancelled,
}

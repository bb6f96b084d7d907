namespace Selravo.Core.Activity;

/// <summary>
/// Stored on events as the name string, not the number.
/// </summary>
public enum ActivityReason
{
    Enabled = 0,
    Disabled = 1,
    Reconfigured = 2,
    Redeployed = 3,
    Removed = 4,
    Retry = 5,
    Restarted = 6,
    Faulted = 7,
    Crashed = 8,
    Suspended = 9,
    Shutdown = 10,
}

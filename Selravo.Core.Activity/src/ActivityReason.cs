/*
 * Lists the reasons an activity can be recorded for. The in-memory store records a reason as its
 * name via ToString, so renaming a member changes the stored text while its number stays.
 */
namespace Selravo.Core.Activity;

public enum ActivityReason
{
    /// <summary>
    /// Explicit values keep each member's number fixed when members are added or reordered.
    /// </summary>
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

    // The Starter's, the Collector's, the Explorer's and Connect's own lifecycle words.
    Activated = 11,
    Deactivated = 12,
    ManualRestart = 13,
    AutomaticRestart = 14,
    Crash = 15,
    FirstStart = 16,
    ConfigChanged = 17,
    RetryAttempt = 18,
    AdminStopped = 19,
    DeployFailed = 20,
    InstanceRemoved = 21,
    SourceAdded = 22,
    SourceDisabled = 23,
    SourceRemoved = 24,
    SourceDeployFailed = 25,
    Resumed = 26,
    VerdictCreated = 27,
    VerdictDeleted = 28,
    VerdictFaulted = 29,
    VerdictRebound = 30,
    VerdictRehomed = 31,
    VerdictResumed = 32,
}

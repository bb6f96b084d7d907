namespace Selravo.Starter.Enums;

/// <summary>
/// Runtime state of a supervised service.
/// </summary>
public enum Status
{
    // Not running.
    Stopped,

    // Ready for use.
    Running,

    // Temporarily paused.
    Suspended,

    // Waiting to activate.
    Waiting
}

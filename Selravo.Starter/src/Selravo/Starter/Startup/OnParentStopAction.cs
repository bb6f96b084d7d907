/*
 * Lists the actions taken on parent stop: keep, stop, suspend.
 */
namespace Selravo.Starter.Startup;

public enum OnParentStopAction
{
    Keep,
    Stop,
    Suspend
}

/*
 * Backpressure setting, shown by name in status DTOs; Wait is the zero default.
 */
namespace Selravo.Bridge;

public enum BackpressureMode
{
    Wait,
    DropOldest,
}

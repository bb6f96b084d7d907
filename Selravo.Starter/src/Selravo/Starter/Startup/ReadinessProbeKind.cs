/*
 * Lists readiness probe kinds: process stable for a time, port open.
 */
namespace Selravo.Starter.Startup;

public enum ReadinessProbeKind
{
    ProcessStableForT,
    PortOpen
}

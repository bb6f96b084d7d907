namespace Selravo.Starter.Startup;

/// <summary>
/// Readiness by the service's listener: ready once a connection to its route succeeds, for either
/// condition.
/// </summary>
public sealed class PortOpen : IReadinessProbe
{
    private readonly Func<string, string?> _routeFor;
    private readonly Func<string, bool> _canConnect;

    public PortOpen(Func<string, string?> routeFor, Func<string, bool> canConnect)
    {
        _routeFor = routeFor;
        _canConnect = canConnect;
    }

    public bool IsReady(string serviceId, DependencyCondition condition) =>
        _routeFor(serviceId) is { } route && _canConnect(route);
}

namespace Selravo.Starter.Startup;

/// <summary>
/// Readiness by the process itself: <see cref="DependencyCondition.Started"/> once it runs,
/// <see cref="DependencyCondition.Stable"/> once it has kept running for the stability period T since
/// its last start.
/// </summary>
public sealed class ProcessStableForT : IReadinessProbe
{
    public static readonly TimeSpan DefaultStablePeriod = TimeSpan.FromSeconds(10);

    private readonly Func<string, bool> _isRunning;
    private readonly Func<string, DateTimeOffset?> _lastStartUtc;
    private readonly TimeProvider _time;
    private readonly TimeSpan _stablePeriod;

    public ProcessStableForT(Func<string, bool> isRunning, Func<string, DateTimeOffset?> lastStartUtc,
        TimeProvider time, TimeSpan? stablePeriod = null)
    {
        _isRunning = isRunning;
        _lastStartUtc = lastStartUtc;
        _time = time;
        _stablePeriod = stablePeriod ?? DefaultStablePeriod;
    }

    public bool IsReady(string serviceId, DependencyCondition condition)
    {
        if (!_isRunning(serviceId))
            return false;
        if (condition == DependencyCondition.Started)
            return true;
        return _lastStartUtc(serviceId) is { } started && _time.GetUtcNow() - started >= _stablePeriod;
    }
}

using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.App;

/// <summary>
/// One resolved metric's consumption against its effective limit + window + policy. A negative
/// limit marks the metric as unlimited.
/// </summary>
public sealed record GageQuotaMeter(
    string Metric,
    long Used,
    double Limit,
    TimeSpan? Window,
    EnforcementPolicy Enforcement,
    bool Unlimited)
{
}

/*
 * Turns a configured limit and enforcement policy into the point where enforcement triggers,
 * giving soft policies a small margin above positive limits.
 */
namespace Selravo.Core.Licensing;

public static class EnforcementTolerance
{
    public const double SoftFraction = 0.01;

    public static double ThresholdFor(double limit, EnforcementPolicy policy)
    {
        // A soft limit of 200 becomes 200 × 1.01 = 202, while hard policies and zero limits pass
        // through unchanged.
        if (policy != EnforcementPolicy.Soft || !(limit > 0))
        {
            return limit;
        }
        return limit * (1 + SoftFraction);
    }

    public static double? WallFor(double limit, EnforcementPolicy policy)
    {
        if (limit < 0)
        {
            // A negative limit declares no ceiling: no wall.
            return null;
        }

        var threshold = ThresholdFor(limit, policy);
        // A soft limit that gained no margin, such as 0, gets no wall.
        var wall = policy == EnforcementPolicy.Soft && threshold <= limit ? (double?)null : threshold;
        return wall;
    }
}

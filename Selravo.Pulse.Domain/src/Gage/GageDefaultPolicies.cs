/*
 * Builds fresh default client and user policies on each call. Both carry the id "[default]" and
 * use the supplied instant as their creation and update time. Each has two blocking metrics, a
 * five-hour session window and a seven-day window, and the client limits are ten times the user
 * limits.
 */
namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// The built-in default client and user policies, identified as <c>[default]</c>.
/// </summary>
public static class GageDefaultPolicies
{
    /// <summary>The built-in client policy.</summary>
    public static GageClientPolicy ClientDefault(DateTime now)
    {
        // A new object is returned per call, so a caller can change its metrics without touching
        // another caller's copy.
        GageClientPolicy policy = new GageClientPolicy { Id = "[default]", CreatedAt = now, UpdatedAt = now };
        policy.Metrics["Current session"] = new Metric
        {
            Limit = 10_000_000,
            Window = TimeSpan.FromHours(5),
            Policy = EnforcementPolicy.Block
        };
        policy.Metrics["Weekly limits"] = new Metric
        {
            Limit = 100_000_000,
            Window = TimeSpan.FromDays(7),
            Policy = EnforcementPolicy.Block
        };
        return policy;
    }

    /// <summary>The built-in user policy.</summary>
    public static GageUserPolicy UserDefault(DateTime now)
    {
        GageUserPolicy policy = new GageUserPolicy { Id = "[default]", CreatedAt = now, UpdatedAt = now };
        policy.Metrics["Current session"] = new Metric
        {
            Limit = 1_000_000,
            Window = TimeSpan.FromHours(5),
            Policy = EnforcementPolicy.Block
        };
        policy.Metrics["Weekly limits"] = new Metric
        {
            Limit = 10_000_000,
            Window = TimeSpan.FromDays(7),
            Policy = EnforcementPolicy.Block
        };
        return policy;
    }
}

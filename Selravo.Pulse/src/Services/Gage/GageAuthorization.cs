using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// An authorization result: its status, what to charge (<see cref="Charges"/>), the resolved policy
/// layers that produced it (<see cref="Layers"/>), and <see cref="RetryAfterSeconds"/> for a
/// <see cref="GageAuthorizationStatus.Blocked"/> outcome.
/// </summary>
public sealed record GageAuthorization(
    GageAuthorizationStatus Status,
    IReadOnlyList<UsageCharge> Charges,
    int RetryAfterSeconds,
    IReadOnlyList<(UsageScope Scope, string ScopeId, ResolvedPolicy Policy)> Layers)
{
    /// <summary>
    /// Only an allowed result carries charges and the layers that produced them; its retry delay is
    /// always 0.
    /// </summary>
    public static GageAuthorization Allowed(
            IReadOnlyList<UsageCharge> charges,
            IReadOnlyList<(UsageScope, string, ResolvedPolicy)> layers)
        => new(GageAuthorizationStatus.Allowed, charges, 0, layers);

    /// <summary>
    /// A blocked result carries no charges and no layers, matching a charge that advanced no
    /// counter.
    /// </summary>
    public static GageAuthorization Blocked(int retryAfterSeconds)
        => new(GageAuthorizationStatus.Blocked, Array.Empty<UsageCharge>(), retryAfterSeconds, Array.Empty<(UsageScope, string, ResolvedPolicy)>());

    /// <summary>
    /// Forbidden carries no charges, layers or retry delay; no counters are involved in this
    /// result.
    /// </summary>
    public static GageAuthorization Forbidden()
        => new(GageAuthorizationStatus.Forbidden, Array.Empty<UsageCharge>(), 0, Array.Empty<(UsageScope, string, ResolvedPolicy)>());
}

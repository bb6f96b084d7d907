/*
 * Settings for the I3x API under the "I3x" section name, with initializer defaults for branch,
 * depth and history limits, and subscription lifetime and backlog.
 */
namespace Selravo.Atlas.Presentation.API.I3x;

public sealed class I3xOptions
{
    public const string SectionName = "I3x";

    public string? Domain { get; set; }

    public string Branch { get; set; } = "main";

    public int MaxCompositionDepth { get; set; } = 64;

    public int MaxHistoryValues { get; set; } = 10000;

    public int SubscriptionTtlSeconds { get; set; } = 300;

    public int SubscriptionMaxPendingBatches { get; set; } = 1000;
}

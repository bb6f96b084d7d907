/*
 * Result of ComposeIfMissing; InMemoryDocument and Warning are set only when writing the composed
 * file failed.
 */
namespace Selravo.Collector.Configuration;

internal sealed record ComposeOutcome(bool Written, bool OverlayApplied, string? InMemoryDocument, string? Warning)
{
    public static ComposeOutcome AlreadyPresent { get; } = new(false, false, null, null);
}

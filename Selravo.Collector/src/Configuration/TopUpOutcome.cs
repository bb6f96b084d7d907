/*
 * Result of TopUp; InMemoryDocument holds just the added keys, set only when writing failed.
 */
namespace Selravo.Collector.Configuration;

internal sealed record TopUpOutcome(IReadOnlyList<string> AddedKeys, string? InMemoryDocument, string? Warning)
{
    public static TopUpOutcome Nothing { get; } = new([], null, null);
}

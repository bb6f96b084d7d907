/*
 * Result of MigrateSettings; InMemoryDocument carries the migrated JSON only when rewriting the
 * file on disk failed.
 */
using Selravo.Core.Configuration.Migration;

namespace Selravo.Collector.Configuration;

internal sealed record MigrateOutcome(SemVer VersionBefore, SemVer VersionAfter, string? InMemoryDocument, string? Warning)
{
    public bool Moved => VersionAfter > VersionBefore;

    /// <summary>
    /// Both versions are zero, so Moved is false.
    /// </summary>
    public static MigrateOutcome Nothing { get; } = new(SemVer.Zero, SemVer.Zero, null, null);
}

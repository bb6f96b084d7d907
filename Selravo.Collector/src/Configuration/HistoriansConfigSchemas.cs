namespace Selravo.Collector.Configuration;

/// <summary>
/// The historians.config v0 → v1 schema facts, spelled once for the runtime migration step and the
/// startup recovery that reads the same file (see the id-migration spec). v0 kept the connection
/// map root-level beside the <c>"version"</c> header
/// (<c>{ "version": ..., "HistorianCR": {...} }</c>); v1 nests the same map under a
/// <c>historians</c> records object keyed by a minted id, each entry
/// <c>{ "name", "description"?, "config": {...} }</c>.
/// </summary>
internal static class HistoriansConfigSchemas
{
    /// <summary>The historian-connection registry's well-known file (invariant 1).</summary>
    public const string ConfigFile = "historians.config";

    /// <summary>The root records object the v1 shape nests the v0 root map under.</summary>
    public const string RecordsProperty = "historians";

    /// <summary>The display-name property (v1).</summary>
    public const string NameProperty = "name";

    /// <summary>The optional operator description property (v1).</summary>
    public const string DescriptionProperty = "description";

    /// <summary>The nested connection body property (v1).</summary>
    public const string ConfigProperty = "config";

    /// <summary>
    /// The v1 root properties <c>HistoriansStep.Up</c> writes itself (the version header and the
    /// records object).
    /// </summary>
    public static readonly string[] TopUpExclusions = ["version", RecordsProperty];
}

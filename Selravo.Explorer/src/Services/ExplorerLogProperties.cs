namespace Selravo.Explorer.Services;

/// <summary>
/// Well-known log property name constants used for Pulse-specific context properties.
/// </summary>
internal static class ExplorerLogProperties
{
    /// <summary>Property holding the source identifier for per-source log routing.</summary>
    public const string SourceId = "SourceId";

    /// <summary>
    /// Property holding the human-readable source name, used to identify
    /// the source in log output.
    /// </summary>
    public const string SourceName = "SourceName";
}

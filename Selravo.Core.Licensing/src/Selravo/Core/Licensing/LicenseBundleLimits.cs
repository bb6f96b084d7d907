namespace Selravo.Core.Licensing;

/// <summary>
/// Resource limits applied while reading a service-license bundle archive.
/// </summary>
public sealed record LicenseBundleLimits(
    long MaxArchiveBytes = 1 * 1024 * 1024,
    int MaxEntries = 256,
    long MaxEntryBytes = 64 * 1024,
    long MaxExpandedBytes = 4 * 1024 * 1024)
{
    /// <summary>The default limits.</summary>
    public static LicenseBundleLimits Default { get; } = new();
}

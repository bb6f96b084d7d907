namespace Selravo.Atlas.Application.Import;

/// <summary>
/// Size limits for an uploaded model archive.
/// </summary>
public static class ModelImportLimits
{
    /// <summary>Largest accepted archive (50 MiB).</summary>
    public const long MaxArchiveBytes = 50L * 1024 * 1024;

    /// <summary>Largest accepted total size of the extracted contents (256 MiB).</summary>
    public const long MaxExpandedBytes = 256L * 1024 * 1024;
}

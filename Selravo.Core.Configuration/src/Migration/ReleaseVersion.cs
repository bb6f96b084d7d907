namespace Selravo.Core.Configuration.Migration;

/// <summary>The product release this build is, and so the version the documents it writes are stamped with.</summary>
public static class ReleaseVersion
{
    /// <summary>The release this assembly was built as.</summary>
    public static readonly SemVer Current = SemVer.Parse(GeneratedRelease.Value);

    /// <summary>
    /// The version to stamp on a document written now that was stamped <paramref name="onDisk"/>: this
    /// release, or the file's own version when a newer release wrote it, so a stamp never goes down.
    /// </summary>
    public static SemVer StampFor(SemVer onDisk) => onDisk > Current ? onDisk : Current;
}

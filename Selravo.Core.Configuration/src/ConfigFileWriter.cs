using Selravo.Core.Configuration.Migration;

namespace Selravo.Core.Configuration;

/// <summary>
/// Writes configuration documents so that a reader never sees half a file: the new text goes to a
/// temporary file beside the target, which then replaces the target in one move.
/// </summary>
public static class ConfigFileWriter
{
    /// <summary>How long a replace held up by another reader of the file is retried by default.</summary>
    static readonly TimeSpan DefaultRetryFor = TimeSpan.FromSeconds(5);

    static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> atomically. A replace that fails
    /// because the file is held open elsewhere is retried for <paramref name="retryFor"/> (five seconds
    /// when null), telling <paramref name="onContention"/> about each failed attempt; after that the last
    /// failure is thrown and the original file is left as it was.
    /// </summary>
    public static void WriteAtomic(string path, string content, TimeSpan? retryFor = null, Action<Exception>? onContention = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);

        var full = Path.GetFullPath(path);
        var temp = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, content);

        var deadline = DateTime.UtcNow + (retryFor ?? DefaultRetryFor);
        try
        {
            while (true)
            {
                try
                {
                    File.Move(temp, full, overwrite: true);
                    return;
                }
                catch (IOException ex) when (DateTime.UtcNow < deadline)
                {
                    onContention?.Invoke(ex);
                    Thread.Sleep(RetryDelay);
                }
            }
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Keeps the file as it stands under <see cref="BackupPathFor"/> for <paramref name="from"/>, then writes
    /// <paramref name="content"/> atomically. A backup already taken for that version is kept, so the first
    /// copy of that version survives repeated migrations.
    /// </summary>
    public static void WriteWithBackup(string path, string content, SemVer from)
    {
        if (File.Exists(path))
        {
            var backup = BackupPathFor(path, from);
            if (!File.Exists(backup))
                File.Copy(path, backup);
        }

        WriteAtomic(path, content);
    }

    /// <summary>
    /// Moves a file whose content has been carried into another document out of the way, to its backup
    /// path for <paramref name="version"/>; a missing file is left alone.
    /// </summary>
    public static void RetireConsumed(string path, SemVer version)
    {
        if (!File.Exists(path))
            return;

        var backup = BackupPathFor(path, version);
        if (File.Exists(backup))
            File.Delete(path);
        else
            File.Move(path, backup);
    }

    /// <summary>The backup of <paramref name="path"/> at version <paramref name="from"/>: <c>settings.config.v1.0.0.bak</c>.</summary>
    public static string BackupPathFor(string path, SemVer from) => $"{path}.v{from}.bak";
}

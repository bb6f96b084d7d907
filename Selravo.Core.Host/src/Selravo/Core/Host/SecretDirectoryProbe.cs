using System;
using System.IO;

namespace Selravo.Core.Host;

/// <summary>
/// The "can this process write here" answer the Data Protection wiring keys off.
///
/// .NET does not expose ACL state portably, so this probes by creating the directory if needed
/// and writing and deleting a file in it, rather than reading modes and comparing them.
/// IOException and UnauthorizedAccessException are unrelated types, so both are caught.
/// </summary>
internal static class SecretDirectoryProbe
{
    /// <summary>
    /// Returns false rather than throwing for I/O and access failures; other exceptions still
    /// propagate.
    /// </summary>
    internal static bool EnsureWritable(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                // A restrictive POSIX mode preserves an existing secret directory's posture. On
                // Windows the new directory gets its default ACL.
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // Mode 0700: owner-only read, write and traverse. It applies only when this
                    // call creates the directory.
                    Directory.CreateDirectory(path, UnixFileMode.UserExecute
                                                   | UnixFileMode.UserWrite
                                                   | UnixFileMode.UserRead);
                }
            }

            // A random name avoids clashing with a concurrent probe or an existing file.
            var probe = Path.Combine(path, ".write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            // If the delete fails, false is returned even though the write succeeded, and the
            // probe file stays behind.
            File.Delete(probe);

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}

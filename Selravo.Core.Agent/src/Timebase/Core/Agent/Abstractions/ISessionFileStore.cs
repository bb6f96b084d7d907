using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Stores the files attached to a session.</summary>
public interface ISessionFileStore
{
    /// <summary>Saves <paramref name="files"/> into the session's directory.</summary>
    Task<IReadOnlyList<SessionFileMetadata>> SaveAsync(string sessionId, IReadOnlyList<SessionFileUpload> files, CancellationToken ct = default);

    /// <summary>Lists the session's files.</summary>
    Task<IReadOnlyList<SessionFileMetadata>> ListAsync(string sessionId, CancellationToken ct = default);

    /// <summary>Deletes one file; false when it did not exist.</summary>
    Task<bool> DeleteAsync(string sessionId, string fileName, CancellationToken ct = default);

    /// <summary>Deletes every file of the session and returns how many were removed.</summary>
    Task<int> ClearAsync(string sessionId, CancellationToken ct = default);

    /// <summary>Resolves the on-disk path of a session file.</summary>
    string ResolvePath(string sessionId, string fileName);

    /// <summary>Removes the session's directory.</summary>
    void DeleteSessionDirectory(string sessionId);

    /// <summary>Removes directories whose session no longer exists and returns how many were removed.</summary>
    Task<int> ReapOrphanedDirectoriesAsync(ISessionStore sessionStore, CancellationToken ct = default);
}

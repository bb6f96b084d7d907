using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Read-only access to files by path relative to the source root, so stores load the same way from
/// disk or from a git commit.
/// </summary>
public interface IContentSource : IDisposable
{
    string ReadText(string relativePath);
    /// <summary>
    /// Unlike ReadText, reports a missing file through the return value instead of failing.
    /// </summary>
    bool TryReadText(string relativePath, out string? content);

    bool Exists(string relativePath);
    IReadOnlyList<string> List(string prefix, string pattern, bool recursive = false);

    /// <summary>Sources that hold nothing to release need not implement disposal.</summary>
    void IDisposable.Dispose() { }
}

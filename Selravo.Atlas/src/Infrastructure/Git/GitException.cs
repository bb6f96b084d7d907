namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Thrown when a git CLI operation fails.
/// </summary>
public class GitException : Exception
{
    /// <summary>
    /// The exit code returned by the git process.
    /// </summary>
    public int ExitCode { get; }

    /// <summary>
    /// The exit code is stored as given, so callers can branch on the git process's status rather
    /// than parsing the message.
    /// </summary>
    public GitException(string message, int exitCode) : base(message)
    {
        ExitCode = exitCode;
    }
}

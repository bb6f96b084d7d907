namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a session-file upload (or a candidate directory's combined size) exceeded an 8a.4 cap.
/// Thrown by the store only when a cap would actually be crossed, never pre-read from a count already in
/// hand. Handled at the rest edge by throwing a clean 413 — captured session context must never be
/// unbounded, and this outcome is deliberately distinct from both the invalid-name case and not-found so
/// a client can tell them apart.
/// </summary>
public sealed class SessionFileTooLargeException : Exception
{
    /// <summary>Initializes the exception with which cap was breached.</summary>
    public SessionFileTooLargeException(string message)
        : base(message)
    {
    }
}

namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a session-file operation would exceed the 8a.4 per-session file COUNT cap. Thrown by the
/// store only when a create would actually make the count cross the cap — never pre-read from a count
/// already in hand, because a binding's upload-before-create runs before the session record exists. Held
/// as its OWN type (deliberately NOT refactored into a combined 413 family): this is different shed's
/// semantics — a count/quantity limit rather than a byte-size one — and the controller surfaces it
/// directly as the locked 422 "session_file_limit" with its own WebUI copy, distinct from the 413
/// "payload_too_large" both extraction caps map to. A binding can also see it at CREATE time (the count
/// check always lives on create), handled by the shared sweep/abort path so a rejected create leaves no
/// record or directory. Never used to indicate anything else.
/// </summary>
public sealed class TooManySessionFilesException : Exception
{
    /// <summary>Initializes the exception with the count-cap's message.</summary>
    public TooManySessionFilesException(string message)
        : base(message)
    {
    }
}

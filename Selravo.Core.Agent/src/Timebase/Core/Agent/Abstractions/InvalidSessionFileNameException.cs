namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a session-file name was structurally unsafe or malformed (path separators, traversal,
/// control characters, an unsafe leading/trailing form, or a missing/over-long name). Thrown by the
/// validator and handled at the rest edge by throwing a clean 400 — a security check must never stand in
/// for the not-found case, and no endpoint may file-serve from a segment assembled from a name this type
/// rejected.
/// </summary>
public sealed class InvalidSessionFileNameException : Exception
{
    /// <summary>Initializes the exception with the rejected name's reason.</summary>
    public InvalidSessionFileNameException(string message)
        : base(message)
    {
    }
}

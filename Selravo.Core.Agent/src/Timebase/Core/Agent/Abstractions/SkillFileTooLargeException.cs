namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a skill-file upload (or a candidate directory's combined size) exceeded the 8e.1b cap.
/// Handled at the rest edge by throwing a clean 413 — captured reference material must never be unbounded.
/// </summary>
public sealed class SkillFileTooLargeException : Exception
{
    /// <summary>Initializes the exception with which cap was breached.</summary>
    public SkillFileTooLargeException(string message)
        : base(message)
    {
    }
}

namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a skill-file name was structurally unsafe or malformed. Thrown by the validator and
/// handled at the rest edge by throwing a clean 400 — a security check must never be a 500, and no
/// endpoint may file-serve from a segment assembled from a name this type rejected.
/// </summary>
public sealed class InvalidSkillFileNameException : Exception
{
    /// <summary>Initializes the exception with the rejected name's reason.</summary>
    public InvalidSkillFileNameException(string message)
        : base(message)
    {
    }
}

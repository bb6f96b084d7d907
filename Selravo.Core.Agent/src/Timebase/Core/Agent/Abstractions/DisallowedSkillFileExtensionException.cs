namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Signals that a skill-file upload's extension is not on the allowlist. Handled at the rest edge by
/// throwing a clean 415 — a different status from <see cref="InvalidSkillFileNameException"/>'s 400,
/// because an unsupported or executable format is a distinct outcome the endpoint reports separately.
/// </summary>
public sealed class DisallowedSkillFileExtensionException : Exception
{
    /// <summary>Initializes the exception with which extension was rejected.</summary>
    public DisallowedSkillFileExtensionException(string message)
        : base(message)
    {
    }
}

namespace Selravo.Atlas.Infrastructure.Git;

public sealed class GitOptions
{
    public const string SectionName = "Git";

    /// <summary>
    /// An operator's explicit name for this installation's default branch (#2058).
    /// Absent by default.
    /// </summary>
    public string? DefaultBranch { get; set; }

    /// <summary>
    /// Nothing is checked, so any value, including null, is accepted.
    /// </summary>
    public void Validate()
    {
    }
}

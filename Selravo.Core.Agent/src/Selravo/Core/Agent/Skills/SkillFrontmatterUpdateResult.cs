using Selravo.Core.Agent.Parsing;
using YamlDotNet.RepresentationModel;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// The outcome of preparing a frontmatter edit against a skill file. On success,
/// <see cref="Content"/> is the complete new SKILL.md text; on failure, <see cref="Error"/> is
/// set and <see cref="Content"/> is null.
/// </summary>
public sealed class SkillFrontmatterUpdateResult
{
    /// <summary>
    /// Success sets Content and leaves Error null; failure does the opposite. The private
    /// constructor keeps them paired.
    /// </summary>
    public bool IsSuccess { get; }

    public string? Content { get; }

    public string? Error { get; }

    private SkillFrontmatterUpdateResult(bool isSuccess, string? content, string? error)
    {
        IsSuccess = isSuccess;
        Content = content;
        Error = error;
    }

    public static SkillFrontmatterUpdateResult Success(string content) => new SkillFrontmatterUpdateResult(true, content, null);

    public static SkillFrontmatterUpdateResult Failure(string error) => new SkillFrontmatterUpdateResult(false, null, error);
}

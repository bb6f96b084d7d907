using Selravo.Core.Agent.Abstractions;

namespace Selravo.Atlas;

/// <summary>
/// Who a write is committed as: a stable id (draft sessions are keyed by it) and the name shown
/// as the git author.
/// </summary>
/// <param name="Id">Stable user id (OIDC subject / name identifier).</param>
/// <param name="DisplayName">Name written as the git author.</param>
/// <param name="Email">Author e-mail; when null, <c>{Id}@atlas.local</c> is used.</param>
public sealed record CommitIdentity(string Id, string DisplayName, string? Email = null)
{
    /// <summary>The author of writes that carry no identity.</summary>
    public static CommitIdentity Anonymous { get; } = new("anonymous", "Anonymous");

    /// <summary>
    /// The user driving an agent run; a run with no acting user commits as <see cref="Anonymous"/>.
    /// </summary>
    public static CommitIdentity FromExecutionContext(IAgentExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var user = context.ActingUser;
        return string.IsNullOrWhiteSpace(user) ? Anonymous : new CommitIdentity(user, user);
    }

    /// <summary>The <c>Name &lt;email&gt;</c> author string the git service takes.</summary>
    public string ToGitAuthor() => $"{DisplayName} <{Email ?? $"{Id}@atlas.local"}>";
}

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Names of draft-session branches: <c>drafts/{identity}/{target branch}</c>, with each part reduced
/// to characters a git ref accepts. Branches under <c>drafts/</c> belong to sessions and are kept
/// out of branch lists, renames and deletes.
/// </summary>
public static class DraftSessionNaming
{
    public const string Prefix = "drafts/";

    public static bool IsDraftBranch(string? branch) =>
        branch is not null && branch.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The draft branch of one identity on one target branch.</summary>
    public static string DraftBranch(string identityId, string targetBranch) =>
        $"{Prefix}{Sanitize(identityId)}/{Sanitize(targetBranch)}";

    private static string Sanitize(string value)
    {
        var chars = value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray();
        var text = new string(chars).Trim('-');
        return text.Length == 0 ? "x" : text;
    }
}

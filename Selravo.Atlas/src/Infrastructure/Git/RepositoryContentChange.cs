/*
 * Describes a branch's content change: active and deleted domains and libraries, whether the
 * target advanced, and a visibility string. When all four lists are empty, the change counts as
 * branch-wide, which is what BranchWide builds.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Git;

public sealed record RepositoryContentChange(
    string Branch,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> Libraries,
    IReadOnlyList<string> DeletedDomains,
    IReadOnlyList<string> DeletedLibraries,
    bool AdvancedTarget,
    string VisibleTo)
{
    public bool IsBranchWide => Domains.Count == 0 && Libraries.Count == 0 && DeletedDomains.Count == 0 && DeletedLibraries.Count == 0;

    public static RepositoryContentChange BranchWide(string branch, bool advancedTarget, string visibleTo) =>
        new(branch, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), advancedTarget, visibleTo);
}

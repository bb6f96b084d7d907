using MediatR;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Diff of a single file introduced by a commit: the file's content at the commit, and at its first parent,
/// each as text for the client's file viewer.
/// </summary>
public record GetCommitFileDiffQuery(string CommitSha, string Path, string? BaseRef = null)
    : IQuery<CommitFileDiff>;

public sealed record CommitFileDiff(string BeforeContent, string AfterContent);

/// <summary>
/// The "before" is the file at the commit's first parent; when <see cref="GetCommitFileDiffQuery.BaseRef"/> is
/// given, it is the file at the merge base of that ref and the commit. A file missing on the "before" side, or a
/// commit with no parent, reads as nothing — the viewer then shows the file whole.
/// </summary>
internal sealed class GetCommitFileDiffQueryHandler(IGitService git, IContentSourceFactory contentSourceFactory, IDomainResolver resolver)
    : IQueryHandler<GetCommitFileDiffQuery, CommitFileDiff>
{
    public async Task<Result<CommitFileDiff>> Handle(GetCommitFileDiffQuery request, CancellationToken cancellationToken)
    {
        var rootPath = resolver.GetRootPath();

        string? afterSha;
        // A Git failure while resolving the commit is reported as the root not being a repository;
        // an unknown sha resolves to null and is reported as not found.
        try { afterSha = await git.ResolveCommitShaAsync(rootPath, request.CommitSha, cancellationToken); }
        catch (GitException) { return Result.Failure<CommitFileDiff>(GitErrors.NotGitRepository()); }
        if (afterSha is null) return Result.Failure<CommitFileDiff>(GitErrors.CommitNotFound(request.CommitSha));

        string? beforeSha;
        if (request.BaseRef is not null)
        {
            try { beforeSha = await git.GetMergeBaseAsync(rootPath, request.BaseRef, afterSha, cancellationToken); }
            catch (GitException) { return Result.Failure<CommitFileDiff>(GitErrors.NotGitRepository()); }
            // With a base ref the "before" is the merge base, so only the changes made since the
            // commit's line split from that ref are shown.
            if (beforeSha is null) return Result.Failure<CommitFileDiff>(GitErrors.CommitNotFound(request.BaseRef));
        }
        else
        {
            // The "^" suffix asks for the first parent, so a merge commit diffs against the branch
            // it was merged into. A root commit has no parent, and that failure is taken as an
            // empty "before".
            try { beforeSha = await git.ResolveCommitShaAsync(rootPath, afterSha + "^", cancellationToken); }
            catch (GitException) { beforeSha = null; }
        }

        var after = ReadAtSha(rootPath, afterSha, request.Path);
        // No "before" commit means empty text, so the whole file shows as added.
        var before = beforeSha is null ? string.Empty : ReadAtSha(rootPath, beforeSha, request.Path);
        return Result.Success(new CommitFileDiff(before, after));
    }

    private string ReadAtSha(string rootPath, string sha, string path)
    {
        using var content = contentSourceFactory.OpenAtSha(rootPath, sha);
        // A path absent at that commit, or unreadable as text, also reads as empty; a deleted file
        // therefore shows with an empty "after".
        return content.TryReadText(path, out var text) ? text ?? string.Empty : string.Empty;
    }
}

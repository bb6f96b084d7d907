/*
 * Creates a branch at the resolved repository root and turns each outcome into a Result. A name
 * that GitRefName.Validate rejects never reaches git. A GitException whose message reports an
 * existing branch becomes BranchAlreadyExists, and any other GitException becomes a generic
 * failure.
 */
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

internal sealed class CreateGitBranchCommandHandler(
    IGitService git,
    IDomainResolver resolver
) : ICommandHandler<CreateGitBranchCommand, string>
{
    public async Task<Result<string>> Handle(CreateGitBranchCommand request, CancellationToken cancellationToken)
    {
        // A non-null value is the validation message, and it is passed into the error.
        var invalid = GitRefName.Validate(request.Name);
        if (invalid is not null)
            return Result.Failure<string>(GitErrors.InvalidBranchName(invalid));

        var rootPath = resolver.GetRootPath();

        try
        {
            await git.CreateBranchAsync(rootPath, request.Name, request.From, cancellationToken);
            return Result.Success(request.Name);
        }
        catch (GitException ex) when (IsAlreadyExists(ex))
        {
            return Result.Failure<string>(GitErrors.BranchAlreadyExists(request.Name));
        }
        catch (GitException ex)
        {
            return Result.Failure<string>(GitErrors.BranchOperationFailed(ex.Message));
        }
    }

    /// <summary>
    /// The match is case-insensitive text on the message, so only git errors worded this way count
    /// as already-existing.
    /// </summary>
    private static bool IsAlreadyExists(GitException ex) =>
        ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase);
}

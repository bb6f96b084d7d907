/*
 * Renames a stack to the trimmed new name through ConfigService. A null, empty or whitespace name
 * counts as no change and succeeds without touching storage.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Stacks;

public sealed record UpdateStackCommand(string Id, string NewName) : IRequest<Result>;

internal sealed class UpdateStackCommandHandler : IRequestHandler<UpdateStackCommand, Result>
{
    private readonly ConfigService _configService;

    public UpdateStackCommandHandler(ConfigService configService)
    {
        _configService = configService;
    }

    public async Task<Result> Handle(UpdateStackCommand request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(request.NewName))
        {
            var newName = request.NewName.Trim();
            // With the current rule this cannot fail, because the outer check already rules out
            // blank names.
            if (!StackName.IsValid(newName))
                return Result.Failure(ConfigErrors.InvalidStackName(newName));
            return await _configService.RenameStackAsync(request.Id, newName, cancellationToken);
        }

        return Result.Success();
    }
}

/*
 * Handles the create-stack request. The name is trimmed and checked with StackName.IsValid, and
 * then ConfigService adds the stack.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;
using MediatR;

namespace Selravo.Starter.Application.Stacks;

public sealed record CreateStackCommand(string StackName) : IRequest<Result>;

internal sealed class CreateStackCommandHandler(ConfigService configService) : IRequestHandler<CreateStackCommand, Result>
{
    public async Task<Result> Handle(CreateStackCommand request, CancellationToken cancellationToken)
    {
        // A null name becomes empty, so validation rejects it, but the error still carries the
        // untrimmed request value.
        string clean = (request.StackName ?? string.Empty).Trim();
        if (!StackName.IsValid(clean))
        {
            return Result.Failure(ConfigErrors.InvalidStackName(request.StackName));
        }

        Result<Selravo.Starter.Config.Migration.StackRecord> result = await configService.AddStackAsync(clean, cancellationToken);
        // The created stack record is dropped, so callers get only success or the service's error.
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }
}

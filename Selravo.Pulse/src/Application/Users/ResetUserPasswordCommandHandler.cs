/*
 * Replaces a user's password with a freshly hashed one. The new password is validated before any
 * lookup, so an invalid one fails without touching the repository. A missing user and a failed
 * save both come back as failure results, not exceptions.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Extensions;

namespace Selravo.Pulse.Application.Users;

internal sealed class ResetUserPasswordCommandHandler(IPulse pulse) : ICommandHandler<ResetUserPasswordCommand>
{
    private const string Entity = "User";

    private readonly IPulse _pulse = pulse;

    public async Task<Result> Handle(ResetUserPasswordCommand request, CancellationToken cancellationToken)
    {
        if (!request.New.IsValidPassword())
        {
            return Result.Failure(UserErrors.UserInvalidPassword);
        }

        User? user = await _pulse.Users.GetAsync(request.Id);       
        if (user is null)
        {
            return Result.Failure(Error.EntityNotFound(Entity, request.Id.ToString()));
        }

        // The hash is computed from the user id together with the new password, so the same
        // password hashes differently for different users.
        user.Password = User.Hash(request.Id, request.New);
        try
        {
            await _pulse.Users.UpdateAsync(user);
        }
        catch (Exception ex)
        {
            // Exceptions from saving become a not-updated error that carries the exception
            // message.
            return Result.Failure(Error.EntityNotUpdated(Entity, request.Id.ToString(), ex.Message));
        }

        return Result.Success();
    }
}

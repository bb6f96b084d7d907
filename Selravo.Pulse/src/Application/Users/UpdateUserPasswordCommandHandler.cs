/*
 * Changes a password only after proving the current one: the new password is validated, the user
 * loaded, the old password verified, and then the new hash stored.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Extensions;

namespace Selravo.Pulse.Application.Users;

internal sealed class UpdateUserPasswordCommandHandler(IPulse pulse) : ICommandHandler<UpdateUserPasswordCommand>
{
    private const string Entity = "User";

    private readonly IPulse _pulse = pulse;

    public async Task<Result> Handle(UpdateUserPasswordCommand request, CancellationToken cancellationToken)
    {
        // Validation runs first, so an invalid new password fails before any store read.
        if (!request.New.IsValidPassword())
        {
            return Result.Failure(UserErrors.UserInvalidPassword);
        }

        User? user = await _pulse.Users.GetAsync(request.Id);
        if (user is null)
        {
            return Result.Failure(Error.EntityNotFound(Entity, request.Id));
        }

        // The current password must be supplied; a reset without it is ResetUserPasswordCommand.
        if (!user.Verify(request.Old ?? string.Empty))
        {
            return Result.Failure(UserErrors.UserIncorrectPassword);
        }

        // The stored hash is derived from both the user Id and the new password.
        user.Password = User.Hash(request.Id, request.New);
        try
        {
            // A store error is returned as an EntityNotUpdated failure carrying the exception
            // message instead of being thrown.
            await _pulse.Users.UpdateAsync(user);
        }
        catch (Exception ex)
        {
            return Result.Failure(Error.EntityNotUpdated(Entity, request.Id, ex.Message));
        }

        return Result.Success();
    }
}

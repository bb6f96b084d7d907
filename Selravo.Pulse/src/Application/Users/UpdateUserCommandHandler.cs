/*
 * Applies edited name, administrator flag and status to an existing user. Names are validated
 * first, then the user is loaded. A demotion that would leave no administrator is refused before
 * anything is changed.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Extensions;

namespace Selravo.Pulse.Application.Users;

internal sealed class UpdateUserCommandHandler(IPulse pulse) : ICommandHandler<UpdateUserCommand>
{
    private const string Entity = "User";

    private readonly IPulse _pulse = pulse;

    public async Task<Result> Handle(UpdateUserCommand request, CancellationToken cancellationToken)
    {
        // Null names are checked as empty strings, so whether they pass depends on IsValidName.
        if (!(request.User.Firstname ?? string.Empty).IsValidName() || !(request.User.Lastname ?? string.Empty).IsValidName())
        {
            return Result.Failure(Error.EntityInvalidName(Entity, request.User.Firstname + " " + request.User.Lastname));
        }

        User? exists = await _pulse.Users.GetAsync(request.Id);
        if (exists is null)
        {
            return Result.Failure(Error.EntityNotFound(Entity, request.Id.ToString()));
        }

        // A null flag in the request counts as a demotion, the same as false.
        if (exists.IsAdministrator == true && request.User.IsAdministrator != true)
        {
            List<User> users = await _pulse.Users.GetAllAsync();
            // The count includes this user. With one administrator it is 1 and the demotion is
            // refused; with two it proceeds.
            if (users.Count(u => u.IsAdministrator == true) < 2)
            {
                return Result.Failure<bool>(Error.EntityNotUpdated(Entity, request.Id.ToString(), "Cannot update the Administrator status of the last remaining administrator"));
            }
        }

        exists.Firstname = request.User.Firstname;
        exists.Lastname = request.User.Lastname;
        exists.IsAdministrator = request.User.IsAdministrator == true;
        // Status changes only when the request supplies one; the integer is cast directly to
        // UserStatus.
        if (request.User.Status is int statusInt)
        {
            exists.Status = (User.UserStatus)statusInt;
        }

        await _pulse.Users.UpdateAsync(exists);

        return Result.Success();
    }
}

/*
 * Handles deleting a user by id through ASP.NET Core Identity's UserManager. An unknown id gives a
 * not-found failure. A deletion that Identity refuses gives a not-deleted failure carrying
 * Identity's reason.
 */
using Microsoft.AspNetCore.Identity;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Users;

namespace Selravo.Pulse.Application.Users;

public record DeleteUserCommand(string Id) : ICommand;

internal sealed class DeleteUserCommandHandler : ICommandHandler<DeleteUserCommand>
{
    private readonly UserManager<User> _userManager;
    private const string Entity = "User";

    public DeleteUserCommandHandler (UserManager<User> userManager) {
        _userManager = userManager;
    }

    public async Task<Result> Handle(DeleteUserCommand request, CancellationToken cancellationToken)
    {
        // find the user with the unique id
        var user = await _userManager.FindByIdAsync(request.Id);
        if (user == null)
            return Result.Failure<bool>(Error.EntityNotFound(Entity, request.Id.ToString()));

        // delete the user
        var result = await _userManager.DeleteAsync(user);
        if (!result.Succeeded)
        {
            // Only the first Identity error is reported. An empty error list falls back to a
            // generic message.
            var description = result.Errors.FirstOrDefault()?.Description ?? "The user could not be deleted.";
            return Result.Failure<bool>(Error.EntityNotDeleted(Entity, request.Id.ToString(), description));
        }

        return Result.Success();
    }
}

/*
 * Handles a request to add a user. The handler checks the submitted username, then the first and
 * last names, then the password, and rejects a username that is already taken. Only then does it
 * create the domain user, store it through the Pulse users repository and return it mapped back to
 * a DTO. Each check returns a failure Result at the first problem, so nothing is stored unless
 * every check passes.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Presentation.Mapping.Users;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Application.Users;

public record AddUserCommand(UserDto User) : ICommand<UserDto>;

internal sealed class AddUserCommandHandler : ICommandHandler<AddUserCommand, UserDto>
{
    private const string Entity = "User";

    private readonly IPulse _pulse;

    public AddUserCommandHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result<UserDto>> Handle(AddUserCommand request, CancellationToken cancellationToken)
    {
        // create the user
        if (!(request.User.Username ?? string.Empty).IsValidId())
            return Result.Failure<UserDto>(Error.EntityInvalidName(Entity, request.User.Username ?? ""));

        // Both names are checked together, and the error reports them joined by a space. A null
        // part concatenates as empty, so Firstname "Ann" with a null Lastname reports "Ann ".
        if (!(request.User.Firstname ?? string.Empty).IsValidName() ||
            !(request.User.Lastname ?? string.Empty).IsValidName())
            return Result.Failure<UserDto>(Error.EntityInvalidName(Entity, request.User.Firstname + " " + request.User.Lastname));

        if (!request.User.Password.IsValidPassword())
            return Result.Failure<UserDto>(UserErrors.UserInvalidPassword);

        // Every stored user is loaded to look for a clash, so this check costs more as the user
        // count grows.
        var users = await _pulse.Users.GetAllAsync();
        // Matched like sign-in matches names: trimmed and case-insensitive.
        if (users.Any(u => string.Equals(u.Username?.Trim(), request.User.Username, StringComparison.OrdinalIgnoreCase)))
            return Result.Failure<UserDto>(Error.EntityAlreadyExists(Entity, request.User.Username ?? ""));
        var user = User.Create(request.User.Username ?? string.Empty, request.User.Firstname ?? string.Empty,
            request.User.Lastname ?? string.Empty, request.User.Password ?? string.Empty,
            request.User.IsAdministrator ?? false);
        await _pulse.Users.AddAsync(user);

        var dto = UserDtoMapper.ToDto(user);

        return Result.Success(dto);
    }
}

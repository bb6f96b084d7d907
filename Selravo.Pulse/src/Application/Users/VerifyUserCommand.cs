using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Presentation.Mapping.Users;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Application.Users;

/// <summary>
/// Checks a username and plain-text password; the result is the signed-in user.
/// </summary>
public record VerifyUserCommand(string Username, string Password) : ICommand<UserDto>;

internal sealed class VerifyUserCommandHandler(IPulse pulse) : ICommandHandler<VerifyUserCommand, UserDto>
{
    private readonly IPulse _pulse = pulse;

    public async Task<Result<UserDto>> Handle(VerifyUserCommand request, CancellationToken cancellationToken)
    {
        // The username matches case-insensitively on the trimmed stored name, as the identity
        // store does; an unknown user and a wrong password give the same error.
        List<User> users = await _pulse.Users.GetAllAsync();
        User? user = users.FirstOrDefault(u => u.Status == User.UserStatus.Active
            && string.Equals(u.Username?.Trim(), request.Username?.Trim(), StringComparison.OrdinalIgnoreCase));

        if (user is null || !user.Verify(request.Password ?? string.Empty))
        {
            return Result.Failure<UserDto>(AuthErrors.InvalidUsernameOrPassword);
        }

        return UserDtoMapper.ToDto(user);
    }
}

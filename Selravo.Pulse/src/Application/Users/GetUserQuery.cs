/*
 * Handles a lookup of one user by id through the Pulse users repository. It returns a not-found
 * failure when no user matches and the user mapped to a DTO otherwise.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Presentation.Mapping.Users;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Application.Users;

public record GetUserQuery(string Id) : IQuery<UserDto>;

internal sealed class GetUserQueryHandler : IQueryHandler<GetUserQuery, UserDto>
{
    private const string Entity = "User";

    private readonly IPulse _pulse;

    public GetUserQueryHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result<UserDto>> Handle(GetUserQuery request, CancellationToken cancellationToken)
    {
        var user = await _pulse.Users.GetAsync(request.Id);
        if (user is null) { return Result.Failure<UserDto>(Error.EntityNotFound(Entity, request.Id.ToString())); }

        var dto = UserDtoMapper.ToDto(user);

        // The DTO is returned as is and is converted to a successful Result<UserDto>.
        return dto;
    }

}

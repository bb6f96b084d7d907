/*
 * Returns every stored user as a DTO list. The handler loads all users from the repository, maps
 * each one through UserDtoMapper, and wraps the list in a success result. It has no failure path
 * of its own.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

using Selravo.Pulse.Shared.Users;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Presentation.Mapping.Users;

namespace Selravo.Pulse.Application.Users;

internal sealed class GetUsersQueryHandler(IPulse pulse) : IQueryHandler<GetUsersQuery, List<UserDto>>
{
    private readonly IPulse _pulse = pulse;

    public async Task<Result<List<UserDto>>> Handle(GetUsersQuery request, CancellationToken cancellationToken)
    {
        List<User> users = await _pulse.Users.GetAllAsync();
        List<UserDto> dtos = [.. users.Select(u => UserDtoMapper.ToDto(u))];
        return Result.Success(dtos);
    }
}

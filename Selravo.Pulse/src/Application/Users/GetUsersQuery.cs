/*
 * Declares a parameterless query answered with a list of user DTOs.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Application.Users;

public record GetUsersQuery : IQuery<List<UserDto>>;

/*
 * Pairs the target user id with the edited user data.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Application.Users;

public record UpdateUserCommand(string Id, UserDto User) : ICommand;

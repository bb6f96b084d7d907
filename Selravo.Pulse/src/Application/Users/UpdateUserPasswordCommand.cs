using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Pulse.Application.Users;

/// <summary>
/// Id selects the user. Old is the current plain-text password, New the one to set.
/// </summary>
public record UpdateUserPasswordCommand(string Id, string Old, string New) : ICommand;

/*
 * Carries a user id and the new password to set.
 */
using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Pulse.Application.Users;

public record ResetUserPasswordCommand(string Id, string New) : ICommand;

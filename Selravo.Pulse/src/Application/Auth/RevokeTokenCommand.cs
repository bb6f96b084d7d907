using MediatR;

using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Auth;

/// <summary>
/// Revokes (deletes) a token from the storage.
/// </summary>
/// <param name="Token">The encrypted token string to revoke.</param>
public record RevokeTokenCommand(string Token) : Core.Application.Abstractions.Commands.ICommand;

/// <summary>
/// Handles the RevokeTokenCommand.
/// </summary>
internal sealed class RevokeTokenCommandHandler : Core.Application.Abstractions.Commands.ICommandHandler<RevokeTokenCommand>
{
	private readonly IPulse _pulse;

	public RevokeTokenCommandHandler(IPulse pulse)
	{
		_pulse = pulse;
	}

	public async Task<Result> Handle(RevokeTokenCommand command, CancellationToken cancellationToken)
	{
		try
		{
			await _pulse.Tokens.DeleteAsync(command.Token);
		}
		catch (Exception ex)
		{
            // Any exception from storage becomes a failed Result carrying its message, so callers
            // never see the exception itself.
            return Result.Failure(Error.StorageError(ex.Message));
		}

		return Result.Success();
	}
}

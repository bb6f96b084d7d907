/*
 * Deletes a client policy by id, handing the client-policy repository to the shared policy-delete
 * operation that the user-policy handler also uses.
 */
using System.Threading;
using System.Threading.Tasks;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Gage;

public record DeleteGageClientPolicyCommand(string Id) : ICommand;

internal sealed class DeleteGageClientPolicyCommandHandler : ICommandHandler<DeleteGageClientPolicyCommand>
{
    private IPulse pulse;

    public DeleteGageClientPolicyCommandHandler(IPulse pulse)
    {
        this.pulse = pulse;
    }

    public Task<Result> Handle(DeleteGageClientPolicyCommand request, CancellationToken cancellationToken)
    {
        // The handler does no checks of its own and returns that operation's result unchanged.
        return GagePolicyOperations.DeleteAsync(this.pulse.GageClientPolicies, request.Id, "GageClientPolicy");
    }
}

/*
 * Deletes a user policy by id through the same shared policy-delete operation as the client-policy
 * handler, but against the user-policy repository.
 */
using System.Threading;
using System.Threading.Tasks;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Gage;

public record DeleteGageUserPolicyCommand(string Id) : ICommand;

internal sealed class DeleteGageUserPolicyCommandHandler : ICommandHandler<DeleteGageUserPolicyCommand>
{
    private IPulse pulse;

    public DeleteGageUserPolicyCommandHandler(IPulse pulse)
    {
        this.pulse = pulse;
    }

    public Task<Result> Handle(DeleteGageUserPolicyCommand request, CancellationToken cancellationToken)
    {
        // The result of that shared operation is returned as is.
        return GagePolicyOperations.DeleteAsync(this.pulse.GageUserPolicies, request.Id, "GageUserPolicy");
    }
}

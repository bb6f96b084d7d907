using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

/// <summary>
/// Removes an instance row by its component-issued InstanceId; the result is the removed row.
/// </summary>
public record DeleteInstanceCommand(string InstanceId) : ICommand<Domain.Instances.Instance>;

internal sealed class DeleteInstanceCommandHandler(IPulse pulse)
    : ICommandHandler<DeleteInstanceCommand, Domain.Instances.Instance>
{
    private const string Entity = "Instance";

    public async Task<Result<Domain.Instances.Instance>> Handle(DeleteInstanceCommand request, CancellationToken cancellationToken)
    {
        // Matched on InstanceId, as GetInstanceQuery does; the row is deleted by its storage id.
        List<Domain.Instances.Instance> all = await pulse.Instances.GetAllAsync();
        Domain.Instances.Instance? instance = all.FirstOrDefault(i => i.InstanceId == request.InstanceId);

        if (instance is null)
        {
            return Result.Failure<Domain.Instances.Instance>(Error.EntityNotFound(Entity, request.InstanceId));
        }

        await pulse.Instances.DeleteAsync(instance.Id);

        return Result.Success(instance);
    }
}

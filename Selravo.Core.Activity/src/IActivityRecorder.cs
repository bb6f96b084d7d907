/*
 * Contract for recording an activity against an entity and returning the created event.
 */
namespace Selravo.Core.Activity;

public interface IActivityRecorder
{
    Task<ActivityEvent> RecordAsync(
        EntityRef entity,
        ActivityReason reason,
        string outcome,
        string? detail = null,
        CancellationToken cancellationToken = default
    );
}

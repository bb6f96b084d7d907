/*
 * Contract for sending one activity event outward to its recipients.
 */
namespace Selravo.Core.Activity;

public interface IActivityBroadcaster
{
    Task BroadcastAsync(ActivityEvent activityEvent, CancellationToken cancellationToken = default);
}

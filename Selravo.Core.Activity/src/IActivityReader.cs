/*
 * Contract for reading up to a given number of stored activity events.
 */
namespace Selravo.Core.Activity;

public interface IActivityReader
{
    Task<IReadOnlyList<ActivityEvent>> GetAsync(int count, CancellationToken cancellationToken = default);
}

/*
 * Exposes the desired services list and toggles one by id.
 */
namespace Selravo.Starter;

public interface IDesiredServiceSet
{
    IReadOnlyList<DesiredService> GetDesiredSet();
    Task<bool> SetEnabledAsync(string id, bool enabled, CancellationToken cancellationToken = default);
}

/*
 * An async-disposable probe client exposing one cancellable call to ensure authentication.
 */
namespace Selravo.Collector;

internal interface IHistorianLinkProbeClient : IAsyncDisposable
{
    Task EnsureAuthenticatedAsync(CancellationToken cancellationToken);
}

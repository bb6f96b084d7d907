/*
 * Binds an object, runs a test probe against it and returns the probe's result. A bind exception
 * is turned into a result by bindFailed, together with the elapsed time. The bound object is
 * disposed after the probe, whether the probe succeeds or throws.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Plugins.Abstractions;

public static class PluginProbe
{
    public static Task<PluginTestResult> BindAndRunAsync<TBound>(
        Func<TBound> bind,
        Func<TBound, CancellationToken, Task<PluginTestResult>> probe,
        CancellationToken cancellationToken)
        => BindAndRunAsync<TBound, PluginTestResult>(
            bind, probe,
            bindFailed: (ex, elapsed) => PluginTestResult.WillNotBind(elapsed, ex.Message),
            cancellationToken);

    public static async Task<TResult> BindAndRunAsync<TBound, TResult>(
        Func<TBound> bind,
        Func<TBound, CancellationToken, Task<TResult>> probe,
        Func<Exception, TimeSpan, TResult> bindFailed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bind);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(bindFailed);

        var watch = Stopwatch.StartNew();

        TBound bound;

        try
        {
            bound = bind();
        }
        catch (Exception ex)
        {
            return bindFailed(ex, watch.Elapsed);
        }

        // Exceptions from the probe itself are not caught; they propagate once disposal has run.
        try
        {
            return await probe(bound, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // IAsyncDisposable is checked first, so a type that implements both interfaces is
            // disposed only once, asynchronously.
            if (bound is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else if (bound is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}

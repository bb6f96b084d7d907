using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Selravo.Tests;

/// <summary>
/// Stops a Program that a WebApplicationFactory started. The Program's own Run stops its host when the
/// application stops, and the factory stops it again: the first stop ends before the factory's begins.
/// </summary>
public static class HostShutdown
{
    /// <summary>Stops the program's application, then disposes the factory (<paramref name="disposeFactory"/>).</summary>
    public static async Task StopAsync(IServiceProvider services, Func<ValueTask> disposeFactory)
    {
        var lifetime = services.GetRequiredService<IHostApplicationLifetime>();
        var stopped = new TaskCompletionSource();
        using (lifetime.ApplicationStopped.Register(() => stopped.TrySetResult()))
        {
            lifetime.StopApplication();
            // Longer than the host's own 30-second shutdown timeout, which a slow machine may use up.
            await stopped.Task.WaitAsync(TimeSpan.FromMinutes(2));
        }
        try { await disposeFactory(); }
        // The program's own Run disposes its host once stopped; the factory's second stop may then
        // find it disposed. The host has stopped either way.
        catch (ObjectDisposedException) { }
    }
}

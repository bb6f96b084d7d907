using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;

namespace Selravo.Core.Host;

/// <summary>
/// Shutdown helper that treats a host-initiated stop as a normal end of the run.
/// </summary>
public static class RunUntilStoppedExtensions
{
    /// <summary>
    /// Starts the host and runs until it stops, absorbing the cancellation that is the
    /// ordinary outcome of stopping.
    ///
    /// A cancellation is absorbed only once the host is stopping; any other cancellation
    /// still propagates.
    /// </summary>
    public static async Task RunUntilStoppedAsync(this WebApplication app)
    {
        // Captured before running so the filter can test it after RunAsync has thrown.
        var stopping = app.Lifetime.ApplicationStopping;
        try
        {
            // A cancellation thrown before stopping was requested is not caught and propagates to
            // the caller.
            await app.RunAsync();
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // The run was stopped; there is no separate outcome to report.
        }
    }
}

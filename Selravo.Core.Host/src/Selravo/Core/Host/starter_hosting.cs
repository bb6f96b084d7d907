using System.Runtime.CompilerServices;

namespace Selravo.Core.Host;

/// <summary>
/// Starter lifecycle contract shared between the Service Starter, which
/// spawns these services, and the child processes themselves.
/// All values are stable BOM contract strings.
/// </summary>
public static class StarterContract
{
    /// <summary>Environment variable the Starter injects into every managed child.</summary>
    public const string ParentEnvVar = "SELRAVO_PARENT";

    /// <summary>The only parent value the Starter injects.</summary>
    public const string ParentValue = "Starter";

    /// <summary>True when this process was spawned by the Service Starter.</summary>
    public static bool IsStarterChild()
        => Environment.GetEnvironmentVariable(ParentEnvVar) == ParentValue;
}

/// <summary>
/// Registration helpers for the Service Starter graceful-stop protocol.
/// </summary>
public static class StarterHostingExtensions
{
    /// <summary>
    /// Adds shutdown handling for Starter-managed children.
    /// </summary>
    public static IHostApplicationBuilder AddStarterShutdownSignal(this IHostApplicationBuilder builder)
    {
        // The Starter signals shutdown by writing a line to this child's stdin;
        // the hosted service stops the host when it reads that line.
        builder.Services.AddHostedService<StarterShutdownSignalService>();
        return builder;
    }
}

/// <summary>
/// Background service that ends the host when the Service Starter sends its
/// shutdown signal (a line on stdin).
/// </summary>
public sealed class StarterShutdownSignalService : IHostedService
{
    /// <summary>
    /// Used to request the host stop once the shutdown line arrives; StopAsync never touches it.
    /// </summary>
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<StarterShutdownSignalService> _logger;
    /// <summary>
    /// Set only when running as a Starter child; StopAsync does not await it, so the read stays
    /// pending for the process lifetime.
    /// </summary>
    private Task? _readerTask;

    public StarterShutdownSignalService(
        IHostApplicationLifetime lifetime,
        ILogger<StarterShutdownSignalService> logger)
    {
        _lifetime = lifetime;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Outside a Starter child nothing writes a stop line, and reading stdin there could end
        // the host at once on a closed input.
        if (!StarterContract.IsStarterChild())
        {
            _logger.LogDebug("Service Starter shutdown listener disabled -- not running as a Service Starter child.");
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "Service Starter shutdown listener attached to stdin (parent: {Parent}).",
            Environment.GetEnvironmentVariable(StarterContract.ParentEnvVar));
        // Run off the startup path so the blocking stdin read never delays host startup;
        // StartAsync returns immediately.
        _readerTask = Task.Run(WaitForShutdownSignalAsync);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    private async Task WaitForShutdownSignalAsync()
    {
        try
        {
            // Any line, including an empty one, counts as the signal; end of input returns null
            // and is treated the same way.
            await Console.In.ReadLineAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed read still ends in a stop, so a broken pipe from the parent never leaves an
            // orphaned child running.
            _logger.LogWarning(ex, "Stdin read failed; requesting host shutdown anyway.");
        }

        // A stop request issued while the host is still starting may be lost,
        // so wait until the host has started (or is already stopping) before
        // requesting the stop.
        if (!_lifetime.ApplicationStarted.IsCancellationRequested
            && !_lifetime.ApplicationStopping.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Service Starter shutdown signal arrived before startup completed; "
                + "deferring the stop request until the host has started.");
            // Resumes on whichever of started or stopping fires first; if stopping fired,
            // StopApplication below is a repeat request.
            await WaitForStartedOrStoppingAsync().ConfigureAwait(false);
        }

        _logger.LogInformation("Service Starter shutdown signal received; requesting graceful stop.");
        _lifetime.StopApplication();
    }

    private async Task WaitForStartedOrStoppingAsync()
    {
        // Asynchronous continuations keep the awaiting code from running inline inside the
        // lifetime token's callback.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Register runs the callback at once if the token already fired, so a race with the check
        // above cannot hang here.
        using var startedReg = _lifetime.ApplicationStarted.Register(static s => ((TaskCompletionSource)s!).TrySetResult(), done);
        using var stoppingReg = _lifetime.ApplicationStopping.Register(static s => ((TaskCompletionSource)s!).TrySetResult(), done);
        await done.Task.ConfigureAwait(false);
    }
}

using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Base class for data collector IPluginInstance implementations.
/// Provides logger wiring and the standard <see cref="IAsyncDisposable"/> shape
/// so per-protocol collectors can focus on their protocol-specific lifecycle code.
/// </summary>
public abstract class CollectorPlugin : ICollectorPlugin
{
    /// <summary>
    /// The settings argument is accepted but not stored here; derived classes receive it separately
    /// if they need it.
    /// </summary>
    protected CollectorPlugin(ILogger logger, ICollectorSettings settings, string dataPath)
    {
        Logger = logger;
        DataPath = dataPath;
    }

    protected ILogger Logger { get; }
    protected string DataPath { get; }

    public abstract Task StartAsync(CancellationToken cancellationToken);

    public abstract ValueTask DisposeAsync();

    /// <summary>
    /// Events are abstract so each collector supplies its own backing fields and raising logic.
    /// </summary>
    public abstract event EventHandler<TagsCreatedEventArgs>? TagsBuffered;
    public abstract event EventHandler<DataBufferedEventArgs>? DataBuffered;
    public abstract event EventHandler<EventArgs>? Disconnected;
}

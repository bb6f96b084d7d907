using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// <para>
/// Collector-specific view of <see cref="IPluginInstance"/>. Surfaces the
/// buffered data events the host subscribes to in order to route readings
/// into the on-disk store and the historian export pipeline, alongside the
/// inherited <see cref="IPluginInstance"/> lifecycle members and
/// <see cref="IAsyncDisposable.DisposeAsync"/>.
/// </para>
/// <para>
/// Thread-safety contract:
/// event-handler invocations from acquisition-library worker threads must not
/// race the lifecycle transitions.
/// </para>
/// </summary>
public interface ICollectorPlugin : IPluginInstance
{
    /// <summary>
    /// Raised by the underlying client library when one or more tag values are buffered.
    /// Handlers receive a <see cref="DataBufferedEventArgs"/> snapshot of the buffer; the
    /// list must be considered read-only because the same instance is shared across handlers.
    /// </summary>
    event EventHandler<DataBufferedEventArgs>? DataBuffered;

    /// <summary>
    /// Raised by the underlying client library when new tag metadata is first observed —
    /// typically once per device or endpoint after a (re)connect. Handlers receive a
    /// <see cref="TagsCreatedEventArgs"/> snapshot of the discovered tags.
    /// </summary>
    event EventHandler<TagsCreatedEventArgs>? TagsBuffered;

    /// <summary>
    /// Raised after the broker/server connection drops on its own — a network drop, a server
    /// restart, or keep-alive expiry — rather than from the consumer stopping or disposing
    /// the plugin.
    /// </summary>
    event EventHandler<EventArgs>? Disconnected;
}

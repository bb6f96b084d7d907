/*
 * Extends the plugin context with a source's details, a realtime broadcaster and the application's
 * stopping token.
 */
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ISourcePluginContext : IPluginContext
{
    SourceDetails Details { get; }
    IRealtimeDataBroadcaster Broadcaster { get; }
    CancellationToken ApplicationStopping { get; }

    /// <summary>
    /// Implementations that don't override these two members return null for both.
    /// </summary>
    HostPulseIdentity? HostIdentity => null;
    string Name => null!;
}

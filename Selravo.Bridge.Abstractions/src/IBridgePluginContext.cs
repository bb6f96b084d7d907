using System;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The platform-facing half of the bridge instance contract: the lifecycle-coped handles the
/// platform host (BridgeSetRunner) supplies and disposes alongside the instance. Consumers
/// (EgressGateway, the Selravo.Verifier plugin) supply or consume this interface and never
/// implement it — bridge plugin authors implement <see cref="IBridgePlugin"/> only, so this
/// interface can grow without breaking anyone.
/// </summary>
public interface IBridgePluginContext : IConfigurablePluginContext
{
    /// <summary>
    /// Id and Section are supplied by the host; this interface is consumed, never implemented by
    /// plugin authors.
    /// </summary>
    string Id { get; }

    /// <summary>Configuration section for this instance.</summary>
    IConfiguration Section { get; }

    /// <summary>Logger factory scoped to this instance.</summary>
    ILoggerFactory LoggerFactory { get; }

    /// <summary>
    /// Cancellation token that fires after the config reader has exited — i.e. when the
    /// change-observer's subscription terminates, which is before PluginInstance.DisposeAsync
    /// awaits the reader task. Observe this (not the plugin's own disposal cts) for subscription
    /// shutdown so a reconcile terminal that originated on the reader task doesn't self-cancel
    /// the unsubscribe.
    /// </summary>
    CancellationToken Lifetime { get; }

    /// <summary>
    /// Registers a callback invoked after the host pushes a new effective configuration
    /// section for this instance, i.e. after the same accept on which ConfigChanges observes
    /// it. Callbacks run serialized at most one at a time, even when the host pushes new
    /// configuration before an earlier callback finishes; an in-flight callback must not observe a
    /// newer configuration than the section that scheduled it. A throwing callback becomes the
    /// instance's terminal. Dispose the token to unregister; unregistering concurrently with
    /// in-flight config pushes is unsupported (driven only at construction and disposal).
    /// </summary>
    IDisposable OnConfigChange(Action<IConfiguration> handler);
}

using System.Collections.Generic;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Lifecycle-managed bridge instance. The host owns one change-log read pump per instance and
/// delivers batches to Target (an IEgressTarget) at-least-once; the bridges persist their own
/// checkpoints via the shared endpoint contract. Subscriptions is the reconciler's
/// input source until live reconcile support ships.
/// </summary>
public interface IBridgePlugin : IPluginInstance
{
    /// <summary>
    /// Id is required both here and on IBridgePluginContext; the shown code does not tie the two
    /// together.
    /// </summary>
    string Id { get; }

    IEgressTarget Target { get; }

    IReadOnlyList<EgressSubscription> Subscriptions { get; }

    /// <summary>
    /// Raised with the plugin itself as the argument, so one handler can serve several instances.
    /// </summary>
    event System.Action<IBridgePlugin> SubscriptionsChanged;
}

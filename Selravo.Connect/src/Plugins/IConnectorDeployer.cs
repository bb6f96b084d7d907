/*
 * Declares the deploy contract for connector instances. The optional callbacks give callers the
 * plugin right after creation or just before removal.
 */
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Selravo.Connect;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Auth;
using Selravo.Core.Activity;
using Selravo.Core.Configuration;

namespace Selravo.Connect.Plugins;

/// <summary>Deploys, undeploys and tears down connector instances.</summary>
internal interface IConnectorDeployer
{
    Task<DeployOutcome> DeployAsync(DesiredEntry entry, Action<IConnectorPlugin>? onCreated, CancellationToken cancellationToken);

    Task<bool> UndeployAsync(string id, Action<IConnectorPlugin>? onRemoving, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike UndeployAsync, which takes an id, this takes the full instance record.
    /// </summary>
    Task TeardownAsync(PluginInstanceRecord record, Action<IConnectorPlugin>? onRemoving, CancellationToken cancellationToken);
}

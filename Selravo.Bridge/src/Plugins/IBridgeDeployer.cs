using Microsoft.AspNetCore.Mvc;

using Selravo.Bridge.Abstractions;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// The deploy and undeploy operations of the bridge instance deployer, extracted into an interface so callers can be
/// unit-tested in isolation.
/// </summary>
internal interface IBridgeDeployer
{
    /// <summary>
    /// Replaces the live instance with <paramref name="request"/> and reports the result as a <see cref="DeployOutcome"/>.
    /// </summary>
    /// <param name="request">The deploy request.</param>
    /// <param name="cancellationToken">Token that cancels the deploy.</param>
    Task<DeployOutcome> DeployAsync(BridgeDeployRequest request, CancellationToken cancellationToken);

    /// <summary>Undeploys the named instance.</summary>
    /// <param name="id">The instance id to undeploy.</param>
    /// <param name="cancellationToken">Token that cancels the undeploy.</param>
    Task UndeployAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Raised whenever the set of serviced IPlugin type names for a deployment changes (deploy/undeploy).</summary>
    event Action<string> InstanceSubscriptionsChanged;
}

/// <summary>
/// Resolves a plugin type name to the <see cref="IBridgePluginModule"/> whose registrations advertise it, along with
/// the directory name and version it was loaded from.
/// </summary>
/// <param name="typeName">The fully-qualified <c>IPlugin</c> type name to resolve.</param>
/// <param name="module">The module that supports <paramref name="typeName"/>; null when <paramref name="typeName"/> is not supported/found.</param>
/// <param name="directoryName">The installation directory <paramref name="module"/> was loaded from; null when not found.</param>
/// <param name="version">The installed plugin version.</param>
/// <returns><c>true</c> and sets the out parameters when the type is known; <c>false</c> otherwise.</returns>
internal delegate bool TryResolveModule(string typeName, out IBridgePluginModule? module, out string? directoryName, out long version);

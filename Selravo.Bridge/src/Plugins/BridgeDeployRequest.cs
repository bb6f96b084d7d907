using Microsoft.Extensions.Configuration;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// The <c>Id</c>, the <c>Type</c> and the bound <c>Section</c> of a deployment.
/// </summary>
internal readonly record struct BridgeDeployRequest(string Id, string Type, IConfiguration Section);

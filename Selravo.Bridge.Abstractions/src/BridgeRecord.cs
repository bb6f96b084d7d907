using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Constants shared by the bridge contract, the endpoint plugin contract and the bridge
/// plugin host. The configuration section a bridge instance receives holds the standard
/// endpoint sections ("subscriptions", "checkpoints") plus the target-specific settings.
/// </summary>
public static class BridgeRecord
{
    /// <summary>Configuration section holding target-specific settings for a bridge instance.</summary>
    public const string ConfigSection = "config";
}

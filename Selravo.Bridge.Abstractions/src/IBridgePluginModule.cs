using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// An egress target as the host sees it: the one piece of runtime identity the
/// module owns, its <see cref="SubscriptionType"/>. Everything else a target contributes at
/// runtime, catalogue, per-transport command surface, validation, comes off the
/// live <see cref="IBridgePlugin"/>.
/// </summary>
public interface IBridgePluginModule : IPluginModule
{
    /// <summary>The target's instance factory; performs no I/O.</summary>
    IBridgePlugin Create(IBridgePluginContext context);

    /// <summary>
    /// This target's own subscription type. Null for a target that declares none (the
    /// default); a module overrides it to declare one.
    /// </summary>
    Type? SubscriptionType => null;
}

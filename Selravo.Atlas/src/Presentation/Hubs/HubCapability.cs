namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Capabilities a hub method needs, named on the method with <see cref="RequireCapabilityAttribute"/>.
/// </summary>
public enum HubCapability
{
    /// <summary>Server-to-client value streams (ranges and live rows).</summary>
    Streaming,
}

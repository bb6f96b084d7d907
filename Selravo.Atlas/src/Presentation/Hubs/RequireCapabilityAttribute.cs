namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Marks a hub method with the <see cref="HubCapability"/> it needs.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequireCapabilityAttribute(HubCapability capability) : Attribute
{
    public HubCapability Capability { get; } = capability;
}

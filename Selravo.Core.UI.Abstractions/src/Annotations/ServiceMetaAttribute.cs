namespace Selravo.Core.UI.Annotations;

/// <summary>Icon and one-line description of a service type, shown where services are picked.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ServiceMetaAttribute(string icon, string description) : Attribute
{
    public string Icon { get; } = icon;

    public string Description { get; } = description;
}

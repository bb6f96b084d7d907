namespace Selravo.Core.UI.Annotations;

/// <summary>
/// Declares a group of the property panel (on a class) or places a property in one (on a property).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class GroupAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    /// <summary>Position of the group in the panel.</summary>
    public int Order { get; set; }

    /// <summary>Shown title; the name when not set.</summary>
    public string? Label { get; set; }
}

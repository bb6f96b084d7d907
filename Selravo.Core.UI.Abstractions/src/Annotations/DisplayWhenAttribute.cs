using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Annotations;

/// <summary>Shows the property only while another field of the same object meets the condition.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class DisplayWhenAttribute(string property, Condition condition, object value) : Attribute
{
    /// <summary>Name of the sibling property the condition reads.</summary>
    public string Property { get; } = property;

    public Condition Condition { get; } = condition;

    public object Value { get; } = value;
}

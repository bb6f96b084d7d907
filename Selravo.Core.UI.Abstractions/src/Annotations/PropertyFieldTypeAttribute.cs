using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Annotations;

/// <summary>Picks the editor for a property instead of the one its CLR type implies.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PropertyFieldTypeAttribute(PropertyFieldType type) : Attribute
{
    public PropertyFieldType Type { get; } = type;
}

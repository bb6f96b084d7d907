namespace Selravo.Core.UI.Annotations;

/// <summary>
/// Names a static member of the declaring type (property, field or parameterless method) that
/// supplies the choices of a select field.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OptionsSourceAttribute(string memberName) : Attribute
{
    public string MemberName { get; } = memberName;
}

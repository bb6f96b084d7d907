namespace Selravo.Core.UI.Enums;

/// <summary>How a <c>DisplayWhen</c> condition compares its source field with the given value.</summary>
public enum Condition
{
    EqualTo,
    NotEqualTo,
}

namespace Selravo.Bridge.Abstractions;

/// <summary>How enum values are rendered on egress.</summary>
public enum EgressEnumValues
{
    /// <summary>The enum member's key.</summary>
    Key,

    /// <summary>The enum member's name.</summary>
    Name,

    /// <summary>The enum member's display label.</summary>
    Label,
}
